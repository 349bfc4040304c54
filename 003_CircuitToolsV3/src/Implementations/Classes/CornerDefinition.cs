/*
 * Holds one corner's name, source, direction text and entry, exit and mid coordinates, and loads
 * an ordered list of corners from XML. The direction helpers work from the raw direction string,
 * which the binary reader fills with LEFT or RIGHT and the XML loader copies verbatim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CircuitToolsV3.Implementations.Classes;

public class CornerDefinition
{
    public int Number { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;

    /// <summary>True if the corner turns right (direction starts with "right").</summary>
    public bool IsRight => Direction.StartsWith("right", StringComparison.OrdinalIgnoreCase);

    /// <summary>True if the corner is compound (direction contains a comma).</summary>
    public bool IsCompound => Direction.Contains(',');

    /// <summary>Individual sub-directions for a compound corner, e.g. ["right","right"].</summary>
    public string[] SubDirections => Direction.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Coordinates are stored exactly as read, with no unit conversion in this class.
    /// </summary>
    public double EntryLatMinutes { get; init; }
    public double EntryLonMinutes { get; init; }
    public double ExitLatMinutes { get; init; }
    public double ExitLonMinutes { get; init; }
    public double MidLatMinutes { get; init; }
    public double MidLonMinutes { get; init; }

    /// <summary>
    /// Loads the ordered corner list from an XML file.
    /// Corners without both an entry and an exit element are skipped.
    /// </summary>
    public static List<CornerDefinition> LoadFromXml(string filePath) =>
        XDocument.Load(filePath)
                 .Descendants("Corner")
                 .Select((element, index) =>
                 {
                     // Descendants matches Corner elements at any depth, and the index passed here
                     // counts every one of them, including those skipped below.
                     var entry = element.Element("Entry");
                     var exit = element.Element("Exit");
                     if (entry is null || exit is null)
                     {
                         return null;
                     }
                     // Numbers therefore follow file position: if the second Corner lacks an Exit,
                     // the third still gets Number 3, which leaves a gap.
                     return new CornerDefinition
                     {
                         Number = index + 1,
                         Name = element.Attribute("name")?.Value ?? string.Empty,
                         Source = element.Attribute("source")?.Value ?? string.Empty,
                         Direction = element.Attribute("direction")?.Value ?? string.Empty,
                         EntryLatMinutes = ParseDouble(entry.Attribute("latitude")?.Value),
                         EntryLonMinutes = ParseDouble(entry.Attribute("longitude")?.Value),
                         ExitLatMinutes = ParseDouble(exit.Attribute("latitude")?.Value),
                         ExitLonMinutes = ParseDouble(exit.Attribute("longitude")?.Value),
                         MidLatMinutes = ParseDouble(element.Element("Mid")?.Attribute("latitude")?.Value),
                         MidLonMinutes = ParseDouble(element.Element("Mid")?.Attribute("longitude")?.Value)
                     };
                 })
                 .Where(c => c is not null)
                 .ToList()!;

    /// <summary>
    /// Missing or unparseable text becomes 0.0, and the invariant culture makes a dot the decimal
    /// separator whatever the user's locale.
    /// </summary>
    private static double ParseDouble(string? value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0.0;
    }
}
