/*
 * Describes one circuit whose name, length, outline samples, splits, country, preview and corners
 * are all set together through SetCircuit. Only Preview and IsSelected can be set on their own
 * afterwards, since every other member is read-only.
 */
using CircuitToolsV3.Implementations.Classes;
using Melmevo.DataSource;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.Models;

public interface ICircuitModel
{
    void SetCircuit(string name, int length, List<Point>? samples = null, List<SplitPoint>? splits = null, string? country = null, ImageSource? preview = null, List<CornerDefinition>? corners = null);
    string Name { get; }
    int Length { get; }
    List<Point> OutlineSamples { get; }
    List<SplitPoint>? OriginalSplits { get; }
    ImageSource Preview { get; set; }
    string? Country { get; }
    List<CornerDefinition> Corners { get; }
    bool IsSelected { get; set; }
}
