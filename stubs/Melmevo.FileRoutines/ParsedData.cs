// A replacement written for this project: the outside file-reading library cannot be had.
namespace Melmevo.FileRoutines
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Melmevo.DataSource;

    public static partial class MelmevoDataFile
    {
        /// <summary>A data file read into memory: its details, its channels column by column, and its samples.</summary>
        public class ParsedData
        {
            /// <summary>Empty parsed data (no file, no samples).</summary>
            public ParsedData()
            {
            }

            public FileDetails Details { get; internal set; } = new FileDetails();

            public ChannelData Data { get; internal set; } = new ChannelData();

            public CalculatedChannelData CalculatedData { get; internal set; } = new CalculatedChannelData();

            /// <summary>The standard channels the file holds.</summary>
            public Dictionary<VBoxChannel, MelmevoChannel> StandardChannelList { get; } = new Dictionary<VBoxChannel, MelmevoChannel>();

            /// <summary>The calculated channels, by name.</summary>
            public Dictionary<string, MelmevoChannel> CalculatedChannelList { get; } = new Dictionary<string, MelmevoChannel>();

            /// <summary>The other (CAN, analogue) channels, by their current name.</summary>
            public Dictionary<string, MelmevoChannel> CanChannelList =>
                this.Data.Can.GroupBy(c => c.Name).ToDictionary(g => g.Key, g => g.First());

            /// <summary>Every sample with its values keyed by channel (CAN channels under their current names).</summary>
            public IEnumerable<SampleAsDictionary> SamplesAsDictionary
            {
                get
                {
                    for (var i = 0; i < this.Details.LineCount; i++)
                    {
                        var sample = new SampleAsDictionary();
                        foreach (var column in this.Data.StandardColumns)
                        {
                            sample.StandardChannels[column.Key] = column.Value[i];
                        }

                        if (this.CalculatedData.ElapsedTimeSeconds.Count > i)
                        {
                            sample.CalculatedChannels[ElapsedTimeChannelName] = this.CalculatedData.ElapsedTimeSeconds[i];
                        }

                        if (this.CalculatedData.DistanceMetres.Count > i)
                        {
                            sample.CalculatedChannels[DistanceChannelName] = this.CalculatedData.DistanceMetres[i];
                        }

                        foreach (var (name, values) in this.CalculatedData.Accelerations)
                        {
                            if (values.Count > i)
                            {
                                sample.CalculatedChannels[name] = values[i];
                            }
                        }

                        for (var c = 0; c < this.Data.Can.Count; c++)
                        {
                            sample.CanChannels[this.Data.Can[c].Name] = this.Data.CanValues[c][i];
                        }

                        yield return sample;
                    }
                }
            }
        }

        /// <summary>What is known about a data file besides its samples.</summary>
        public class FileDetails
        {
            public FileInfo TheFile { get; internal set; }

            /// <summary>The [comments] section (empty when the file has none).</summary>
            public File.Section Comments { get; internal set; } = new File.Section("[comments]", new List<string>());

            /// <summary>Every section other than header, channel units, comments, column names and data.</summary>
            public List<File.Section> ExtraSections { get; internal set; } = new List<File.Section>();

            /// <summary>Number of samples (data lines) read.</summary>
            public int LineCount { get; internal set; }

            /// <summary>UTC time of the first sample, seconds since midnight; null without a time channel.</summary>
            public double? StartUtcTime { get; internal set; }

            /// <summary>UTC time of the last sample, seconds since midnight; null without a time channel.</summary>
            public double? EndUtcTime { get; internal set; }

            /// <summary>Samples a second, from the usual time step between samples; 0 when unknown.</summary>
            public double LogRateHz { get; internal set; }

            public VBoxType VBoxType { get; internal set; } = VBoxType.Unknown;
        }

        /// <summary>The file's channels, one list of values (one per sample) for each.</summary>
        public class ChannelData
        {
            /// <summary>UTC time of day, seconds since midnight.</summary>
            public List<double> UtcTime { get; internal set; } = new List<double>();

            public List<int> Satellites { get; internal set; } = new List<int>();

            public List<LatitudeMinutes> LatitudeMinutes { get; internal set; } = new List<LatitudeMinutes>();

            /// <summary>East positive (turned round from the file).</summary>
            public List<LongitudeMinutes> LongitudeMinutes { get; internal set; } = new List<LongitudeMinutes>();

            public List<double> SpeedKilometresPerHour { get; internal set; } = new List<double>();

            public List<double> HeadingDegrees { get; internal set; } = new List<double>();

            public List<double> HeightMetres { get; internal set; } = new List<double>();

            /// <summary>The video files and each sample's place in them; null when the file has no video columns.</summary>
            public AviFiles AviFiles { get; internal set; }

            /// <summary>The other channels (CAN, analogue); a channel may be renamed.</summary>
            public List<MelmevoChannel> Can { get; internal set; } = new List<MelmevoChannel>();

            /// <summary>Values of each <see cref="Can"/> channel, in the same order.</summary>
            internal List<List<double>> CanValues { get; } = new List<List<double>>();

            /// <summary>Every standard channel read, with its values.</summary>
            internal Dictionary<VBoxChannel, List<double>> StandardColumns { get; } = new Dictionary<VBoxChannel, List<double>>();
        }

        /// <summary>Channels worked out from the file's channels.</summary>
        public class CalculatedChannelData
        {
            /// <summary>Seconds since the first sample (across midnight).</summary>
            public List<double> ElapsedTimeSeconds { get; internal set; } = new List<double>();

            /// <summary>Metres travelled over the ground since the first sample.</summary>
            public List<double> DistanceMetres { get; internal set; } = new List<double>();

            /// <summary>Acceleration along the direction of travel in g (braking negative).</summary>
            public List<double> LongitudinalAccelerationG { get; internal set; } = new List<double>();

            /// <summary>Acceleration across the direction of travel in g (turning right positive).</summary>
            public List<double> LateralAccelerationG { get; internal set; } = new List<double>();

            /// <summary>Magnitude of the longitudinal and lateral acceleration in g.</summary>
            public List<double> CombinedAccelerationG { get; internal set; } = new List<double>();

            /// <summary>The three acceleration channels with their names.</summary>
            internal (string Name, List<double> Values)[] Accelerations =>
            [
                (LongitudinalAccelerationChannelName, this.LongitudinalAccelerationG),
                (LateralAccelerationChannelName, this.LateralAccelerationG),
                (CombinedAccelerationChannelName, this.CombinedAccelerationG),
            ];
        }

        /// <summary>
        /// Video files that go with a data file: their names (from the [avi] section: a base name
        /// and an extension, numbered 0001, 0002, …) and, for each sample, the file number and the
        /// time into that file in milliseconds.
        /// </summary>
        public class AviFiles
        {
            public List<string> Files { get; internal set; } = new List<string>();

            public List<AviData> FileIndex { get; internal set; } = new List<AviData>();

            public List<AviData> SyncTime { get; internal set; } = new List<AviData>();
        }
    }
}
