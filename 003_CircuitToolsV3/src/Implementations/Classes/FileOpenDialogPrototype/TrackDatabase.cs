/*
 * Written for this project: the circuit lookup of the custom open dialog. It reads the start/finish
 * database (the XML file CircuitService also reads: country > circuit with name, min and max
 * "longitude,latitude" corners in minutes, an optional combo attribute, and splitinfo children
 * named after their split type with long, lat, oldlong and oldlat) and finds the circuit a file
 * was logged at.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CircuitToolsV3.Properties;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype
{
    /// <summary>
    /// A circuit of the database: its name and its timing lines (empty for an unrecognised one).
    /// </summary>
    public class Track
    {
        public Track(string name, IReadOnlyList<SplitPoint> splitPoints)
        {
            this.Name = name;
            this.SplitPoints = splitPoints;
        }

        public string Name { get; }

        public IReadOnlyList<SplitPoint> SplitPoints { get; }
    }

    public static class TrackDatabase
    {
        public class TrackFinder
        {
            private readonly List<(Track Track, double MinLong, double MinLat, double MaxLong, double MaxLat)> circuits;

            /// <summary>
            /// Reads the circuits (combinations left out) of the database file; a missing file gives
            /// a finder that recognises nothing.
            /// </summary>
            public TrackFinder(string databasePath)
            {
                this.circuits = !File.Exists(databasePath)
                    ? []
                    : XDocument.Load(databasePath).Descendants("circuit")
                        .Where(c => c.Attribute("combo") == null)
                        .Select(ReadCircuit)
                        .ToList();
            }

            /// <summary>
            /// The circuit whose bounds, widened by a tenth on each side as CircuitService does,
            /// hold the position (minutes, longitude east positive); among several, the one whose
            /// first timing line is nearest. With none, a track named "not recognised" and no
            /// timing lines.
            /// </summary>
            public Track FindTrack(double latitude, double longitude)
            {
                var found = this.circuits
                    .Where(c => Contains(c.MinLong, c.MaxLong, longitude) && Contains(c.MinLat, c.MaxLat, latitude))
                    .Select(c => c.Track)
                    .OrderBy(t => t.SplitPoints.Count == 0
                        ? double.MaxValue
                        : Math.Pow(t.SplitPoints[0].LatitudeMinutes - latitude, 2) + Math.Pow(t.SplitPoints[0].LongitudeMinutes - longitude, 2))
                    .FirstOrDefault();
                return found ?? new Track(Resources.NotRecognized, []);
            }

            private static bool Contains(double min, double max, double value)
            {
                var margin = (max - min) * 0.1;
                return value >= min - margin && value <= max + margin;
            }

            private static (Track, double, double, double, double) ReadCircuit(XElement circuit)
            {
                var splitPoints = circuit.Descendants("splitinfo").Elements()
                    .Where(s => Enum.TryParse(s.Name.LocalName, true, out SplitType _))
                    .Select(s => new SplitPoint(
                        Enum.Parse<SplitType>(s.Name.LocalName, true),
                        (string?)s.Attribute("name") ?? string.Empty,
                        new LongitudeMinutes(Number(s, "long")),
                        new LatitudeMinutes(Number(s, "lat")),
                        new LongitudeMinutes(Number(s, "oldlong")),
                        new LatitudeMinutes(Number(s, "oldlat"))))
                    .ToList();
                var min = Corner((string?)circuit.Attribute("min"));
                var max = Corner((string?)circuit.Attribute("max"));
                var track = new Track((string?)circuit.Attribute("name") ?? Resources.NotRecognized, splitPoints);
                return (track, Math.Min(min.Long, max.Long), Math.Min(min.Lat, max.Lat), Math.Max(min.Long, max.Long), Math.Max(min.Lat, max.Lat));
            }

            /// <summary>
            /// A "longitude,latitude" corner (comma or space between); a missing or unreadable one is 0, 0.
            /// </summary>
            private static (double Long, double Lat) Corner(string? value)
            {
                var parts = (value ?? string.Empty).Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
                return parts.Length == 2 ? (Parse(parts[0]), Parse(parts[1])) : (0, 0);
            }

            private static double Number(XElement element, string attribute) => Parse((string?)element.Attribute(attribute));

            private static double Parse(string? value) =>
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }
    }
}
