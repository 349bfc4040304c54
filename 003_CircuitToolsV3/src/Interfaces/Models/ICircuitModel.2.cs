/*
 * A circuit description set in one call. SetCircuit fills the name and length, while outline
 * samples, splits, country and preview are optional and null by default.
 */
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Enums;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.Models;

public interface ICircuitModel
{
    void SetCircuit(string name, int length, List<Point> samples = null, List<SplitPoint> splits = null, string country = null, ImageSource preview = null);

    string Name { get; }
    int Length { get; }
    List<Point> OutlineSamples { get; }
    List<SplitPoint> OriginalSplits { get; }
    /// <summary>
    /// Preview and IsSelected are the only members with setters.
    /// </summary>
    ImageSource Preview { get; set; }
    string Country { get; }
    bool IsSelected { get; set; }
}
