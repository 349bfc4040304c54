// A replacement written for this project: the outside file-reading library cannot be had.
namespace Melmevo.FileRoutines
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Melmevo.Core;
    using Melmevo.DataSource;
    using static Melmevo.FileRoutines.MelmevoDataFile;

    /// <summary>Reads the text of a data file into <see cref="ParsedData"/>.</summary>
    internal static class VboReader
    {
        private static readonly string[] CoreSections = { "[header]", "[channel units]", "[comments]", "[column names]", "[data]" };

        /// <summary>
        /// Standard channels by column name (short name in [column names], or the [header] name),
        /// with the load flag that keeps them.
        /// </summary>
        private static readonly Dictionary<string, (VBoxChannel Channel, RequiredChannel Flag)> StandardColumnNames =
            new Dictionary<string, (VBoxChannel, RequiredChannel)>(StringComparer.OrdinalIgnoreCase)
            {
                ["sats"] = (VBoxChannel.Satellites, RequiredChannel.Satellites),
                ["satellites"] = (VBoxChannel.Satellites, RequiredChannel.Satellites),
                ["time"] = (VBoxChannel.UtcTime, RequiredChannel.Time),
                ["lat"] = (VBoxChannel.Latitude, RequiredChannel.Latitude),
                ["latitude"] = (VBoxChannel.Latitude, RequiredChannel.Latitude),
                ["long"] = (VBoxChannel.Longitude, RequiredChannel.Longitude),
                ["longitude"] = (VBoxChannel.Longitude, RequiredChannel.Longitude),
                ["velocity"] = (VBoxChannel.Speed, RequiredChannel.VelocityAmplitude),
                ["velocity kmh"] = (VBoxChannel.Speed, RequiredChannel.VelocityAmplitude),
                ["heading"] = (VBoxChannel.Heading, RequiredChannel.Heading),
                ["height"] = (VBoxChannel.Height, RequiredChannel.Height),
                ["vert-vel"] = (VBoxChannel.VerticalVelocity, RequiredChannel.VerticalVelocity),
                ["vertical velocity kmh"] = (VBoxChannel.VerticalVelocity, RequiredChannel.VerticalVelocity),
                ["longacc"] = (VBoxChannel.LongitudinalAcceleration, RequiredChannel.Acceleration),
                ["longitudinal acceleration"] = (VBoxChannel.LongitudinalAcceleration, RequiredChannel.Acceleration),
                ["latacc"] = (VBoxChannel.LateralAcceleration, RequiredChannel.Acceleration),
                ["lateral acceleration"] = (VBoxChannel.LateralAcceleration, RequiredChannel.Acceleration),
                ["avifileindex"] = (VBoxChannel.FileNumber, RequiredChannel.Video),
                ["avisynctime"] = (VBoxChannel.ElapsedTime, RequiredChannel.Video),
            };

        private static readonly Dictionary<VBoxChannel, string> DefaultUnits = new Dictionary<VBoxChannel, string>
        {
            [VBoxChannel.UtcTime] = "s",
            [VBoxChannel.Latitude] = "min",
            [VBoxChannel.Longitude] = "min",
            [VBoxChannel.Speed] = "km/h",
            [VBoxChannel.Heading] = "°",
            [VBoxChannel.Height] = "m",
            [VBoxChannel.VerticalVelocity] = "km/h",
            [VBoxChannel.LongitudinalAcceleration] = "g",
            [VBoxChannel.LateralAcceleration] = "g",
            [VBoxChannel.ElapsedTime] = "ms",
        };

        /// <summary>Splits the lines of a file into its "[name]" sections (lines before the first heading are left out).</summary>
        internal static List<MelmevoDataFile.File.Section> ReadSections(IEnumerable<string> lines)
        {
            var sections = new List<MelmevoDataFile.File.Section>();
            MelmevoDataFile.File.Section current = null;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = new MelmevoDataFile.File.Section(line, new List<string>());
                    sections.Add(current);
                }
                else
                {
                    current?.Lines.Add(line);
                }
            }

            return sections;
        }

        internal static ParsedData Read(string filename, RequiredChannel requiredChannel, RequiredCalculatedChannel requiredCalculatedChannel, bool keepSamples)
        {
            var sections = ReadSections(System.IO.File.ReadLines(filename));
            MelmevoDataFile.File.Section Find(string name) => sections.FirstOrDefault(s => string.Equals(s.StartOfLine, name, StringComparison.OrdinalIgnoreCase));

            var header = Find("[header]")?.Lines ?? new List<string>();
            var units = Find("[channel units]")?.Lines ?? new List<string>();
            var columnLine = Find("[column names]")?.Lines.FirstOrDefault();
            var columns = columnLine != null ? columnLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>(header);
            if (columns.Count == 0)
            {
                throw new FormatException($"'{filename}' names no channels: it has neither [column names] nor [header].");
            }

            var parsed = new ParsedData();
            parsed.Details.TheFile = new FileInfo(filename);
            parsed.Details.Comments = Find("[comments]") ?? parsed.Details.Comments;
            parsed.Details.ExtraSections = sections.Where(s => !CoreSections.Contains(s.StartOfLine, StringComparer.OrdinalIgnoreCase)).ToList();

            // Each column is a standard channel (kept only when asked for), a CAN channel, or left out.
            var standard = new (VBoxChannel Channel, List<double> Values)?[columns.Count];
            var can = new List<double>[columns.Count];
            for (var c = 0; c < columns.Count; c++)
            {
                var longName = c < header.Count && header.Count == columns.Count ? header[c] : columns[c];
                var unit = c < units.Count && units.Count == columns.Count ? units[c] : null;
                if (StandardColumnNames.TryGetValue(columns[c], out var known) || StandardColumnNames.TryGetValue(longName, out known))
                {
                    if ((requiredChannel & known.Flag) != 0 && !parsed.Data.StandardColumns.ContainsKey(known.Channel))
                    {
                        var values = new List<double>();
                        parsed.Data.StandardColumns[known.Channel] = values;
                        standard[c] = (known.Channel, values);
                        parsed.StandardChannelList[known.Channel] = new MelmevoChannel(known.Channel.LocalisedString(), 0, known.Channel, unit ?? DefaultUnits.GetValueOrDefault(known.Channel, string.Empty));
                    }
                }
                else if ((requiredChannel & RequiredChannel.Can) != 0)
                {
                    can[c] = new List<double>();
                    parsed.Data.Can.Add(new MelmevoChannel(longName, 0, unit));
                    parsed.Data.CanValues.Add(can[c]);
                }
            }

            var lineCount = 0;
            foreach (var row in Find("[data]")?.Lines ?? new List<string>())
            {
                var words = row.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != columns.Count)
                {
                    continue; // a cut-off or damaged line
                }

                var numbers = new double[words.Length];
                var ok = true;
                for (var c = 0; c < words.Length && ok; c++)
                {
                    ok = standard[c] is null && can[c] is null
                        || double.TryParse(words[c], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[c]);
                }

                if (!ok)
                {
                    continue;
                }

                for (var c = 0; c < words.Length; c++)
                {
                    if (standard[c] is { } column)
                    {
                        column.Values.Add(column.Channel switch
                        {
                            VBoxChannel.UtcTime => HhmmssToSeconds(numbers[c]),
                            VBoxChannel.Longitude => -numbers[c],
                            _ => numbers[c],
                        });
                    }

                    can[c]?.Add(numbers[c]);
                }

                lineCount++;
            }

            parsed.Details.LineCount = lineCount;
            FillTypedLists(parsed);
            FillDetails(parsed);
            Calculate(parsed, requiredCalculatedChannel);
            ReadVideo(parsed, Find("[avi]"));
            if (!keepSamples)
            {
                DropSamples(parsed);
            }

            return parsed;
        }

        /// <summary>hhmmss.ss (UTC) to seconds since midnight, e.g. 123456.7 → 45296.7.</summary>
        internal static double HhmmssToSeconds(double hhmmss)
        {
            var hours = Math.Floor(hhmmss / 10000.0);
            var minutes = Math.Floor((hhmmss - (hours * 10000.0)) / 100.0);
            var seconds = hhmmss - (hours * 10000.0) - (minutes * 100.0);
            return (hours * 3600.0) + (minutes * 60.0) + seconds;
        }

        private static void FillTypedLists(ParsedData parsed)
        {
            var columns = parsed.Data.StandardColumns;
            List<double> Column(VBoxChannel channel) => columns.TryGetValue(channel, out var values) ? values : new List<double>();
            parsed.Data.UtcTime = Column(VBoxChannel.UtcTime);
            parsed.Data.Satellites = Column(VBoxChannel.Satellites).Select(v => (int)v).ToList();
            parsed.Data.LatitudeMinutes = Column(VBoxChannel.Latitude).Select(v => new LatitudeMinutes(v)).ToList();
            parsed.Data.LongitudeMinutes = Column(VBoxChannel.Longitude).Select(v => new LongitudeMinutes(v)).ToList();
            parsed.Data.SpeedKilometresPerHour = Column(VBoxChannel.Speed);
            parsed.Data.HeadingDegrees = Column(VBoxChannel.Heading);
            parsed.Data.HeightMetres = Column(VBoxChannel.Height);
        }

        private static void FillDetails(ParsedData parsed)
        {
            var times = parsed.Data.UtcTime;
            if (times.Count == 0)
            {
                return;
            }

            parsed.Details.StartUtcTime = times[0];
            parsed.Details.EndUtcTime = times[^1];
            var steps = times.Zip(times.Skip(1), (a, b) => WrapDay(b - a)).Where(d => d > 0).OrderBy(d => d).ToList();
            if (steps.Count > 0)
            {
                parsed.Details.LogRateHz = Math.Round(1.0 / steps[steps.Count / 2], 2);
            }
        }

        private static void Calculate(ParsedData parsed, RequiredCalculatedChannel requiredCalculatedChannel)
        {
            var times = parsed.Data.UtcTime;
            if ((requiredCalculatedChannel & RequiredCalculatedChannel.ElapsedTime) != 0 && times.Count > 0)
            {
                var elapsed = new List<double>(times.Count) { 0.0 };
                for (var i = 1; i < times.Count; i++)
                {
                    elapsed.Add(elapsed[i - 1] + WrapDay(times[i] - times[i - 1]));
                }

                parsed.CalculatedData.ElapsedTimeSeconds = elapsed;
                parsed.CalculatedChannelList[ElapsedTimeChannelName] = new MelmevoChannel(ElapsedTimeChannelName, 0, "s");
            }

            var latitudes = parsed.Data.LatitudeMinutes;
            var longitudes = parsed.Data.LongitudeMinutes;
            if ((requiredCalculatedChannel & RequiredCalculatedChannel.Distance) != 0 && latitudes.Count > 0 && latitudes.Count == longitudes.Count)
            {
                var distance = new List<double>(latitudes.Count) { 0.0 };
                for (var i = 1; i < latitudes.Count; i++)
                {
                    // A sample without a position fix (0, 0) adds no distance.
                    var valid = (latitudes[i] != 0.0 || longitudes[i] != 0.0) && (latitudes[i - 1] != 0.0 || longitudes[i - 1] != 0.0);
                    distance.Add(distance[i - 1] + (valid ? GroundDistance(latitudes[i - 1], longitudes[i - 1], latitudes[i], longitudes[i]) : 0.0));
                }

                parsed.CalculatedData.DistanceMetres = distance;
                parsed.CalculatedChannelList[DistanceChannelName] = new MelmevoChannel(DistanceChannelName, 0, "m");
            }

            var (longitudinal, lateral) = Accelerations(parsed);
            void Keep(RequiredCalculatedChannel flag, string name, List<double> values, Action<List<double>> store)
            {
                if ((requiredCalculatedChannel & flag) != 0 && values != null)
                {
                    store(values);
                    parsed.CalculatedChannelList[name] = new MelmevoChannel(name, 0, "g");
                }
            }

            Keep(RequiredCalculatedChannel.LongitudinalAcceleration, LongitudinalAccelerationChannelName, longitudinal, v => parsed.CalculatedData.LongitudinalAccelerationG = v);
            Keep(RequiredCalculatedChannel.LateralAcceleration, LateralAccelerationChannelName, lateral, v => parsed.CalculatedData.LateralAccelerationG = v);
            Keep(RequiredCalculatedChannel.CombinedAcceleration, CombinedAccelerationChannelName, lateral == null ? null : longitudinal?.Zip(lateral, (x, y) => Math.Sqrt((x * x) + (y * y))).ToList(), v => parsed.CalculatedData.CombinedAccelerationG = v);
        }

        /// <summary>
        /// Longitudinal and lateral acceleration of each sample in g: the file's acceleration column
        /// where it has one, else worked out from GPS speed and heading over time (longitudinal =
        /// dv/dt, lateral = v × dheading/dt, so a right turn is positive) by central differences,
        /// one-sided at the ends. Null where neither can be had.
        /// </summary>
        private static (List<double> Longitudinal, List<double> Lateral) Accelerations(ParsedData parsed)
        {
            const double StandardGravity = 9.80665;
            var columns = parsed.Data.StandardColumns;
            var times = parsed.Data.UtcTime;
            var speeds = parsed.Data.SpeedKilometresPerHour;
            var headings = parsed.Data.HeadingDegrees;
            List<double> longitudinal = null, lateral = null;
            if (times.Count > 1 && speeds.Count == times.Count && headings.Count == times.Count)
            {
                longitudinal = new List<double>(times.Count);
                lateral = new List<double>(times.Count);
                for (var i = 0; i < times.Count; i++)
                {
                    var (before, after) = (Math.Max(i - 1, 0), Math.Min(i + 1, times.Count - 1));
                    var seconds = WrapDay(times[after] - times[before]);
                    var turnRadians = Math.IEEERemainder(headings[after] - headings[before], 360.0) * Math.PI / 180.0;
                    longitudinal.Add(seconds > 0 ? (speeds[after] - speeds[before]) / 3.6 / seconds / StandardGravity : 0.0);
                    lateral.Add(seconds > 0 ? speeds[i] / 3.6 * turnRadians / seconds / StandardGravity : 0.0);
                }
            }

            return (columns.TryGetValue(VBoxChannel.LongitudinalAcceleration, out var fileLongitudinal) ? fileLongitudinal.ToList() : longitudinal,
                columns.TryGetValue(VBoxChannel.LateralAcceleration, out var fileLateral) ? fileLateral.ToList() : lateral);
        }

        /// <summary>
        /// Metres between two nearby positions (minutes) on the WGS-84 ellipsoid, using the radii of
        /// curvature at their mean latitude; exact to well under a millimetre for sample steps.
        /// </summary>
        private static double GroundDistance(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            var meanLatitude = Earth.LatitudeRadians((latitude1 + latitude2) / 2.0);
            var north = Earth.MinutesToRadians(latitude2 - latitude1) * Earth.MeridianRadius(meanLatitude);
            var east = Earth.MinutesToRadians(longitude2 - longitude1) * Earth.PrimeVerticalRadius(meanLatitude) * Math.Cos(meanLatitude);
            return Math.Sqrt((north * north) + (east * east));
        }

        private static double WrapDay(double seconds) => seconds < -43200.0 ? seconds + 86400.0 : seconds;

        private static void ReadVideo(ParsedData parsed, MelmevoDataFile.File.Section aviSection)
        {
            if (!parsed.Data.StandardColumns.TryGetValue(VBoxChannel.FileNumber, out var fileNumbers)
                || !parsed.Data.StandardColumns.TryGetValue(VBoxChannel.ElapsedTime, out var syncTimes))
            {
                return;
            }

            var avi = new AviFiles
            {
                FileIndex = fileNumbers.Select(v => new AviData((int)v)).ToList(),
                SyncTime = syncTimes.Select(v => new AviData((int)v)).ToList(),
            };
            if (aviSection != null && aviSection.Lines.Count > 0)
            {
                var baseName = aviSection.Lines[0];
                var extension = aviSection.Lines.Count > 1 ? aviSection.Lines[1].TrimStart('.') : "avi";
                avi.Files = avi.FileIndex.Select(i => (int)i).Where(i => i > 0).Distinct().OrderBy(i => i)
                    .Select(i => string.Format(CultureInfo.InvariantCulture, "{0}{1:0000}.{2}", baseName, i, extension)).ToList();
            }

            parsed.Data.AviFiles = avi;
        }

        private static void DropSamples(ParsedData parsed)
        {
            foreach (var values in parsed.Data.StandardColumns.Values)
            {
                values.Clear();
            }

            foreach (var values in parsed.Data.CanValues)
            {
                values.Clear();
            }

            parsed.Details.LineCount = 0;
            parsed.Data.AviFiles = null;
            FillTypedLists(parsed);
            parsed.CalculatedData = new CalculatedChannelData();
        }
    }
}
