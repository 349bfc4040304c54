// A replacement written for this project: the outside file-reading library cannot be had.
namespace Melmevo.FileRoutines
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Reads data files (.vbo, and circuit outlines in the same text form). A file is text in
    /// sections, each starting with a "[name]" line: [header] names the channels one a line,
    /// [channel units] gives their units in the same order, [comments] is free text,
    /// [column names] names the data columns on one line, and [data] holds one sample a line,
    /// values separated by spaces. Latitude and longitude are in minutes, north and west positive;
    /// on reading, longitudes are turned round to east positive. The time column is UTC as
    /// hhmmss.ss. Every other section is kept as it is (<see cref="FileDetails.ExtraSections"/>).
    /// </summary>
    public static partial class MelmevoDataFile
    {
        /// <summary>Standard channels a load keeps. Channels of the file that are not asked for are left out.</summary>
        [Flags]
        public enum RequiredChannel
        {
            None = 0,
            Time = 1,
            Satellites = 2,
            Latitude = 4,
            Longitude = 8,
            VelocityAmplitude = 16,
            Heading = 32,
            Height = 64,
            VerticalVelocity = 128,
            Acceleration = 256,
            Video = 512,
            Can = 1024,

            /// <summary>The channels a position fix gives.</summary>
            GPS = Time | Satellites | Latitude | Longitude | VelocityAmplitude | Heading | Height | VerticalVelocity,

            /// <summary>The channels every file must have.</summary>
            Mandatory = Time | Latitude | Longitude,
        }

        /// <summary>Channels worked out from the file's channels.</summary>
        [Flags]
        public enum RequiredCalculatedChannel
        {
            None = 0,

            /// <summary>Seconds since the first sample.</summary>
            ElapsedTime = 1,

            /// <summary>Metres travelled over the ground since the first sample.</summary>
            Distance = 2,

            /// <summary>Acceleration along the direction of travel in g (braking negative).</summary>
            LongitudinalAcceleration = 4,

            /// <summary>Acceleration across the direction of travel in g (positive while the heading rises, i.e. turning right).</summary>
            LateralAcceleration = 8,

            /// <summary>Magnitude of the longitudinal and lateral acceleration in g.</summary>
            CombinedAcceleration = 16,
        }

        /// <summary>Name of the calculated elapsed-time channel (seconds).</summary>
        public const string ElapsedTimeChannelName = "Elapsed Time";

        /// <summary>Name of the calculated distance channel (metres).</summary>
        public const string DistanceChannelName = "Distance";

        /// <summary>Name of the calculated longitudinal acceleration channel (g).</summary>
        public const string LongitudinalAccelerationChannelName = "Longitudinal acceleration";

        /// <summary>Name of the calculated lateral acceleration channel (g).</summary>
        public const string LateralAccelerationChannelName = "Lateral acceleration";

        /// <summary>Name of the calculated combined acceleration channel (g).</summary>
        public const string CombinedAccelerationChannelName = "Combined acceleration";

        /// <summary>Reads the whole file, with every channel, on a worker thread and then calls back.</summary>
        public static void Load(string filename, Action<LoadCompleteEventArgs> loadComplete) =>
            Load(AllChannels, AllCalculatedChannels, filename, loadComplete);

        /// <summary>Reads the file with the channels asked for on a worker thread and then calls back.</summary>
        public static void Load(RequiredChannel requiredChannel, RequiredCalculatedChannel requiredCalculatedChannel, string filename, Action<LoadCompleteEventArgs> loadComplete) =>
            Task.Run(() => loadComplete?.Invoke(TryRead(filename, requiredChannel, requiredCalculatedChannel, true)));

        /// <summary>Reads the file with the channels asked for and returns it.</summary>
        public static ParsedData LoadSynchronously(RequiredChannel requiredChannel, RequiredCalculatedChannel requiredCalculatedChannel, string filename) =>
            VboReader.Read(filename, requiredChannel, requiredCalculatedChannel, true);

        /// <summary>
        /// Reads the file's details (sections, comments, start and end times, log
        /// rate) on a worker thread and calls back. The samples are kept only when
        /// <paramref name="keepSamples"/> is set.
        /// </summary>
        public static void GetFileDetails(string filename, Action<LoadCompleteEventArgs> loadComplete, bool keepSamples) =>
            Task.Run(() => loadComplete?.Invoke(TryRead(filename, AllChannels, AllCalculatedChannels, keepSamples)));

        /// <summary>The sections of a file whose heading line is <paramref name="sectionStart"/> (e.g. "[avi]"); none gives an empty list.</summary>
        public static List<File.Section> ReadFileSection(string filename, string sectionStart) =>
            VboReader.ReadSections(System.IO.File.ReadLines(filename))
                .Where(s => string.Equals(s.StartOfLine, sectionStart?.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();

        /// <summary>Reads the sections named <paramref name="sectionStart"/> on a worker thread and calls back.</summary>
        public static void ReadFileSection(string filename, string sectionStart, Action<ReadFileSectionCompleteEventArgs> readComplete) =>
            Task.Run(() =>
            {
                List<File.Section> sections;
                try
                {
                    sections = ReadFileSection(filename, sectionStart);
                }
                catch (IOException)
                {
                    sections = null;
                }
                catch (UnauthorizedAccessException)
                {
                    sections = null;
                }

                readComplete?.Invoke(new ReadFileSectionCompleteEventArgs(new FileInfo(filename), sections));
            });

        /// <summary>
        /// The logger configuration file (.rlc) that names a data file's CAN channels: the one with
        /// the data file's name beside it, or else the only one in its folder; null when there is none.
        /// </summary>
        public static string GetConfigFileRequiredForParsing(string filename)
        {
            var sameName = Path.ChangeExtension(filename, ".rlc");
            if (System.IO.File.Exists(sameName))
            {
                return sameName;
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (folder == null || !Directory.Exists(folder))
            {
                return null;
            }

            var candidates = Directory.GetFiles(folder, "*.rlc");
            return candidates.Length == 1 ? candidates[0] : null;
        }

        private static RequiredChannel AllChannels =>
            Enum.GetValues<RequiredChannel>().Aggregate(RequiredChannel.None, (all, flag) => all | flag);

        private static RequiredCalculatedChannel AllCalculatedChannels =>
            Enum.GetValues<RequiredCalculatedChannel>().Aggregate(RequiredCalculatedChannel.None, (all, flag) => all | flag);

        /// <summary>A file that cannot be read gives empty parsed data with the error, so a waiting caller is always called back.</summary>
        private static LoadCompleteEventArgs TryRead(string filename, RequiredChannel requiredChannel, RequiredCalculatedChannel requiredCalculatedChannel, bool keepSamples)
        {
            try
            {
                return new LoadCompleteEventArgs(VboReader.Read(filename, requiredChannel, requiredCalculatedChannel, keepSamples), null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
                return new LoadCompleteEventArgs(new ParsedData(), ex);
            }
        }

        /// <summary>The parts of a data file's text.</summary>
        public class File
        {
            /// <summary>One "[name]" section of a file and the lines under it.</summary>
            public class Section
            {
                public Section(string startOfLine, List<string> lines)
                {
                    this.StartOfLine = startOfLine;
                    this.Lines = lines ?? new List<string>();
                }

                /// <summary>The heading line as written, e.g. "[laptiming]".</summary>
                public string StartOfLine { get; }

                /// <summary>The heading without its brackets, e.g. "laptiming".</summary>
                public string Title => this.StartOfLine.Trim().TrimStart('[').TrimEnd(']');

                /// <summary>The lines of the section (empty lines left out).</summary>
                public List<string> Lines { get; }
            }
        }

        /// <summary>What a load gives back.</summary>
        public class LoadCompleteEventArgs : EventArgs
        {
            public LoadCompleteEventArgs(ParsedData parsedData, Exception error)
            {
                this.ParsedData = parsedData;
                this.Error = error;
            }

            public ParsedData ParsedData { get; }

            /// <summary>Why the file could not be read; null when it was.</summary>
            public Exception Error { get; }
        }

        /// <summary>What a section read gives back.</summary>
        public class ReadFileSectionCompleteEventArgs : EventArgs
        {
            public ReadFileSectionCompleteEventArgs(FileInfo theFile, List<File.Section> fileSections)
            {
                this.TheFile = theFile;
                this.FileSections = fileSections;
            }

            public FileInfo TheFile { get; }

            /// <summary>The sections found (empty when none; null when the file could not be read).</summary>
            public List<File.Section> FileSections { get; }
        }
    }
}
