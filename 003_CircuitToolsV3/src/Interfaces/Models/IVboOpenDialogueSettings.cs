/*
 * Stores the file-open dialogue's layout: per-column settings keyed by name, sort column and
 * direction as strings, size, and optional position.
 */
using CircuitToolsV3.Implementations.Models;

namespace CircuitToolsV3.Interfaces.Models;
public interface IVboOpenDialogueSettings
{
    Dictionary<string, VboOpenDialogueColumnSettings?> VboOpenDialogueColumnsSettings { get; set; }
    string? SortColumn { get; set; }
    string? SortDirection { get; set; }
    double WindowWidth { get; set; }
    double WindowHeight { get; set; }
    double? WindowLeft { get; set; }
    double? WindowTop { get; set; }
}
