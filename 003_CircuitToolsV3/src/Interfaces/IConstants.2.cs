/*
 * Holds application-wide constants: conversion factors, limits, defaults, culture names, file
 * names and extensions, key suffixes, colour strings, auto-update state names and required data
 * channel names. Every member is a const or a static member of the interface, read as
 * IConstants.Name without any implementing type.
 */
namespace CircuitToolsV3.Interfaces
{
    public interface IConstants
    {
        public const int MaximumVboCount = 12;
        public const int MaximumLapCount = 6;
        /// <summary>
        /// A TimeSpan tick is 100 ns, so one millisecond is 10000 ticks.
        /// </summary>
        public const long MillisecondsToTicks = 10000;
        /// <summary>
        /// decimal keeps 1/10000 exact as 0.0001, where a double would round.
        /// </summary>
        public const decimal TicksToMilliseconds = 1 / 10000m;
        public const int SecondsToMilliseconds = 1000;
        public const decimal MillisecondsToSeconds = 1 / 1000m;
        public const int HdLiteSyncOffset = 350;
        public const int DefaultSampleRate = 10;
        /// <summary>
        /// Equals 1 / DefaultSampleRate (1 / 10 = 0.1). The two are separate literals, so changing
        /// one leaves the other as it is.
        /// </summary>
        public const double DefaultSampleInterval = 0.1;
        public const int MaximumNumberOfEqualSectors = 20;
        public const int MaximumGateWidthMetres = 1000;
        /// <summary>
        /// One minute of latitude is one nautical mile, 1852 m, so 0.5 minutes is 926 m.
        /// </summary>
        public const double DecimalMinutesToMetres = 1852;
        public const double MinimumSplitSpeedKmh = 0.8;
        public const double MinimumTimeForSameSplitSeconds = 5.0;
        public const double MinimumSpeedForMotionKmh = 0.8;
        /// <summary>
        /// All four suffixes begin with '|' and are appended to keys as plain strings.
        /// </summary>
        public const string IdealSuffix = "|Ideal";
        public const string MultiSuffix = "|Multi";
        public const string AllSuffix = "|All";
        public const string FullSuffix = "|Full";

        public const int DefaultSectorCount = 6;
        public const int DefaultGateWidth = 40;
        public const int DefaultAccelerationSmoothing = 2;
        public const int DefaultFontSize = 12;
        public const int DefaultFrameRate = 30;

        public const string GraphNoValue = "---";

        public const string English = "en-GB";
        public const string French = "fr-FR";
        public const string German = "de-DE";
        public const string Italian = "it-IT";
        public const string Portuguese = "pt-PT";
        public const string Spanish = "es-ES";
        /// <summary>
        /// static readonly rather than const, because arrays cannot be const. It lists the six
        /// culture constants above, with English first.
        /// </summary>
        public static readonly string[] Cultures = [English, French, German, Italian, Portuguese, Spanish];

        public const string PlaceholderDataSeriesKey = "PlaceholderDataSeries";

        public const string Melmevo = "Melmevo";
        public const string ApplicationName = "Circuit Tools V3";

        public const string LogFilename = "CircuitTools3.log";

        public const string VlcVersionFilename = "vlc-ver.txt";

        public const string ProgId = "circuitTools3.vbofile";
        public const string VboFileExtension = ".vbo";
        public const string DbnFileExtension = ".dbn";
        public const string AviFileExtension = ".avi";
        public const string Mp4FileExtension = ".mp4";

        public const string MediaFolderName = "media";
        public const string VideoFolderName = "video";

        /// <summary>
        /// Seven #AARRGGBB strings, each with FF alpha, so every colour is fully opaque.
        /// </summary>
        public static readonly string[] Colours = { "#FFDD1010", "#FF0752F3", "#FF83F082", "#FF702B00", "#FF949494", "#FFFF7F55", "#FF07B132" };

        public static class AutoUpdateState
        {
            public const string None = "None";
            public const string Checking = "Checking";
            public const string Errored = "Errored";
            public const string UpToDate = "UpToDate";
            /// <summary>
            /// The stored value is "Offered", not the member's name, so compare through the
            /// constant.
            /// </summary>
            public const string InstallOffered = "Offered";
        }

        /// <summary>
        /// Channel names are matched as exact strings, including the spaces and mixed case in
        /// "velocity kmh" and "Elapsed time".
        /// </summary>
        public static class RequiredChannels
        {
            public const string Satellites = "satellites";
            public const string Time = "time";
            public const string Latitude = "latitude";
            public const string Longitude = "longitude";
            public const string Height = "height";
            public const string Speed = "velocity kmh";
            public const string Elapsed = "Elapsed time";
        }
    }
}
