/*
 * Holds the per-session settings that are saved as JSON: the file path, circuit naming, the
 * start/finish and sector markers, and the sort order. Opt-in serialisation with every property
 * marked means all six are written and read.
 */
using CircuitToolsV3.Interfaces.Models;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace CircuitToolsV3.Implementations.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    [ExcludeFromCodeCoverage]
    public class SessionSettingsModel : ISessionSettingsModel
    {
        [JsonProperty] public string Path { get; set; } = string.Empty;
        [JsonProperty] public string CircuitName { get; set; } = string.Empty;
        [JsonProperty] public string FriendlyName { get; set; } = string.Empty;
        [JsonProperty] public string StartFinish { get; set; } = string.Empty;
        /// <summary>
        /// Markers are kept as strings, one entry for each sector.
        /// </summary>
        [JsonProperty] public List<string> SectorMarkers { get; set; } = new List<string>();
        [JsonProperty] public List<SortDescription> SortDescriptions { get; set; } = new List<SortDescription>();
    }
}
