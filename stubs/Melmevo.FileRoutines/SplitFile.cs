// A replacement written for this project: the outside file-reading library cannot be had.
namespace Melmevo.FileRoutines
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Melmevo.DataSource;

    /// <summary>
    /// A split file: a text file whose first line is "[split points]", followed by one gate a line
    /// in the form <see cref="SplitPoint.Parse"/> reads (type, longitude, latitude, earlier
    /// longitude, earlier latitude, name). As in data files, longitudes are written west positive.
    /// </summary>
    public class SplitFile
    {
        public const string Heading = "[split points]";

        /// <summary>Writes the gates to a file (replacing it).</summary>
        public static void Save(string filename, IEnumerable<SplitPoint> splitPoints)
        {
            var lines = new List<string> { Heading };
            lines.AddRange(splitPoints.Select(FormatLine));
            System.IO.File.WriteAllLines(filename, lines);
        }

        /// <summary>One gate as a line of a split file.</summary>
        internal static string FormatLine(SplitPoint s) => string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1:+00000.00000;-00000.00000} {2:+00000.00000;-00000.00000} {3:+00000.00000;-00000.00000} {4:+00000.00000;-00000.00000} {5}",
            s.Type,
            -(double)s.LongitudeMinutes,
            (double)s.LatitudeMinutes,
            -(double)s.LongitudeMinutesMinus10,
            (double)s.LatitudeMinutesMinus10,
            s.Name).TrimEnd();

        /// <summary>Reads the gates of a file, each with its gate placed for its width.</summary>
        public static List<SplitPoint> Load(string filename)
        {
            var lines = System.IO.File.ReadAllLines(filename).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0 || !string.Equals(lines[0], Heading, StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException($"'{filename}' is not a split file: it does not start with {Heading}.");
            }

            return lines.Skip(1).Select(SplitPoint.Parse).Select(s => SplitPoint.GetEcefSplitPoint(
                s.LatitudeMinutes,
                new LongitudeMinutes(-(double)s.LongitudeMinutes),
                s.LatitudeMinutesMinus10,
                new LongitudeMinutes(-(double)s.LongitudeMinutesMinus10),
                s.GateWidth,
                s.Type,
                s.Name)).ToList();
        }

        /// <summary>What loading a split file gives back.</summary>
        public class LoadCompleteEventArgs : EventArgs
        {
            public LoadCompleteEventArgs(string fileName, List<SplitPoint> splitPoints)
            {
                this.FileName = fileName;
                this.SplitPoints = splitPoints;
            }

            public string FileName { get; }

            /// <summary>The gates read; null when no file was chosen.</summary>
            public List<SplitPoint> SplitPoints { get; }
        }
    }
}
