/*
 * Holds per-session settings as strings and lists: the file path, circuit and friendly names,
 * start/finish, sector markers and sort descriptions.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace CircuitToolsV3.Interfaces.Models;

public interface ISessionSettingsModel
{
    string Path { get; set; }
    string CircuitName { get; set; }
    string FriendlyName { get; set; }
    string StartFinish { get; set; }
    List<string> SectorMarkers { get; set; }
    List<SortDescription> SortDescriptions { get; set; }
}
