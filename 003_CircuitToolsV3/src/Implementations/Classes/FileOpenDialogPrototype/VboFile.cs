/*
 * Written for this project: the quick read of a data file for the custom open dialog (circuit,
 * laps, best lap, session length). The file is read through MelmevoDataFile with only the
 * position-fix channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmevo.FileRoutines;

namespace CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype
{
    /// <summary>
    /// One sample of a data file: UTC time of day, satellites in use, position in minutes
    /// (longitude east positive) and speed.
    /// </summary>
    public class VboData
    {
        public TimeSpan Utc { get; init; }

        public int Satellites { get; init; }

        public double Latitude { get; init; }

        public double Longitude { get; init; }

        public double SpeedKilometresPerHour { get; init; }
    }

    public class VboFile
    {
        private const MelmevoDataFile.RequiredChannel Channels =
            MelmevoDataFile.RequiredChannel.Time | MelmevoDataFile.RequiredChannel.Satellites |
            MelmevoDataFile.RequiredChannel.Latitude | MelmevoDataFile.RequiredChannel.Longitude |
            MelmevoDataFile.RequiredChannel.VelocityAmplitude;

        /// <summary>
        /// Latitude in minutes of the first sample with a position fix (satellites in use and a
        /// position other than 0, 0); 0 until a file with such a sample is opened.
        /// </summary>
        public double FirstLat { get; private set; }

        /// <summary>
        /// Longitude in minutes (east positive) of the same sample as <see cref="FirstLat"/>.
        /// </summary>
        public double FirstLong { get; private set; }

        /// <summary>
        /// Reads the samples of a data file, or null when it holds none. A file that cannot be read
        /// throws.
        /// </summary>
        public List<VboData>? FileOpen(string filePath)
        {
            var parsedData = MelmevoDataFile.LoadSynchronously(Channels, MelmevoDataFile.RequiredCalculatedChannel.None, filePath);
            var data = parsedData.Data;
            var count = data.UtcTime.Count;
            if (count == 0)
            {
                return null;
            }

            var samples = Enumerable.Range(0, count).Select(i => new VboData
            {
                Utc = TimeSpan.FromSeconds(data.UtcTime[i]),
                Satellites = i < data.Satellites.Count ? data.Satellites[i] : 0,
                Latitude = i < data.LatitudeMinutes.Count ? data.LatitudeMinutes[i] : 0,
                Longitude = i < data.LongitudeMinutes.Count ? data.LongitudeMinutes[i] : 0,
                SpeedKilometresPerHour = i < data.SpeedKilometresPerHour.Count ? data.SpeedKilometresPerHour[i] : 0,
            }).ToList();

            var firstFix = samples.FirstOrDefault(s => s.Satellites > 0 && (s.Latitude != 0 || s.Longitude != 0));
            this.FirstLat = firstFix?.Latitude ?? 0;
            this.FirstLong = firstFix?.Longitude ?? 0;
            return samples;
        }
    }
}
