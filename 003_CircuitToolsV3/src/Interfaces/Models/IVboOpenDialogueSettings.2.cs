/*
 * Stores the custom open dialogue's per-column settings by string key, its sort column and
 * direction as strings, and its window size.
 */
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Models;

namespace CircuitToolsV3.Interfaces.Models;

public interface IVboOpenDialogueSettings
{
    Dictionary<string, VboOpenDialogueColumnSettings> VboOpenDialogueColumnsSettings { get; set; }
    string SortColumn { get; set; }
    string SortDirection { get; set; }

    public double WindowWidth { get; set; }

    public double WindowHeight { get; set; }
}
