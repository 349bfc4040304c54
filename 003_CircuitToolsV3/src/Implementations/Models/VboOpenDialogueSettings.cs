/*
 * Stores the layout of the file-open dialog as opt-in JSON: the version, widths for each column
 * keyed by name, the sort column and direction, and the window position and size. Position is
 * nullable and stays null until it is stored. Size defaults to 1240 by 740.
 */
using Newtonsoft.Json;

namespace CircuitToolsV3.Implementations.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class VboOpenDialogueSettings : Interfaces.Models.IVboOpenDialogueSettings
    {
        /// <summary>
        /// Init-only with a default of 1, so the value is fixed once the object is created or
        /// deserialised.
        /// </summary>
        [JsonProperty] public int FileVersion { get; init; } = 1;
        [JsonProperty] public Dictionary<string, VboOpenDialogueColumnSettings> VboOpenDialogueColumnsSettings { get; set; } = new Dictionary<string, VboOpenDialogueColumnSettings>();
        [JsonProperty] public string SortColumn { get; set; } = string.Empty;
        [JsonProperty] public string SortDirection { get; set; } = string.Empty;
        [JsonProperty] public double? WindowLeft { get; set; }
        [JsonProperty] public double? WindowTop { get; set; }
        [JsonProperty] public double WindowWidth { get; set; } = 1240;
        [JsonProperty] public double WindowHeight { get; set; } = 740;
    }

    public class VboOpenDialogueColumnSettings
    {
        /// <summary>
        /// Required and init-only, so every column setting must be created with its name.
        /// </summary>
        [JsonProperty] public required string ColumnName { get; init; }
        [JsonProperty] public double Width { get; set; }
    }
}
