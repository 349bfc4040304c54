// A replacement written for this project: the outside file-reading library cannot be had.
namespace Melmevo.FileRoutines
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Melmevo.DataSource;

    /// <summary>A reference lap to load into a logger: its gates, lap time and points.</summary>
    public class RefFile
    {
        public List<SplitPoint> Splits { get; set; } = new List<SplitPoint>();

        /// <summary>True when the logger must keep this lap as its reference instead of replacing it by a faster one.</summary>
        public bool IsFixedReference { get; set; }

        /// <summary>Lap time in milliseconds.</summary>
        public uint LapTime { get; set; }

        /// <summary>Origin of the points' metre grid: longitude and latitude in minutes × 100000, and the longitude ratio.</summary>
        public (long Longitude, long Latitude, double Ratio) BasePoint { get; set; }

        public RefFileDataPoint[] DataPoints { get; set; } = System.Array.Empty<RefFileDataPoint>();

        public uint DataPointCount { get; set; }
    }

    /// <summary>One point of a reference lap.</summary>
    public readonly struct RefFileDataPoint
    {
        public RefFileDataPoint(double x, double y, uint timeMilliseconds, uint index, double speedKilometresPerHour)
        {
            this.X = x;
            this.Y = y;
            this.TimeMilliseconds = timeMilliseconds;
            this.Index = index;
            this.SpeedKilometresPerHour = speedKilometresPerHour;
        }

        /// <summary>Metres east of the base point.</summary>
        public double X { get; }

        /// <summary>Metres north of the base point.</summary>
        public double Y { get; }

        /// <summary>Milliseconds since the lap started.</summary>
        public uint TimeMilliseconds { get; }

        public uint Index { get; }

        public double SpeedKilometresPerHour { get; }
    }

    /// <summary>
    /// Writes reference lap files. The file is text: a [reference lap] section (fixed flag, lap
    /// time in ms, base point, point count), a [splits] section in the split file line form (see
    /// <see cref="SplitFile"/>), and a [points] section with "x y time index speed" a line.
    /// </summary>
    public static class RefFileParser
    {
        public static void Save(RefFile refFile, string filename)
        {
            var text = new StringBuilder();
            var culture = CultureInfo.InvariantCulture;
            text.AppendLine("[reference lap]");
            text.AppendLine(string.Format(culture, "fixed {0}", refFile.IsFixedReference ? 1 : 0));
            text.AppendLine(string.Format(culture, "laptime {0}", refFile.LapTime));
            text.AppendLine(string.Format(culture, "basepoint {0} {1} {2:R}", refFile.BasePoint.Longitude, refFile.BasePoint.Latitude, refFile.BasePoint.Ratio));
            text.AppendLine(string.Format(culture, "points {0}", refFile.DataPointCount));

            text.AppendLine("[splits]");
            foreach (var split in refFile.Splits ?? new List<SplitPoint>())
            {
                text.AppendLine(SplitFile.FormatLine(split));
            }

            text.AppendLine("[points]");
            foreach (var point in refFile.DataPoints ?? System.Array.Empty<RefFileDataPoint>())
            {
                text.AppendLine(string.Format(culture, "{0:0.000} {1:0.000} {2} {3} {4:0.000}", point.X, point.Y, point.TimeMilliseconds, point.Index, point.SpeedKilometresPerHour));
            }

            System.IO.File.WriteAllText(filename, text.ToString());
        }
    }
}
