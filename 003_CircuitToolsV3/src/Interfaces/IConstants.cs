/*
 * Gathers the program's fixed values in one interface: file names and extensions, count limits,
 * unit conversion factors, default settings, culture names, chart colours, update-state strings
 * and the channel names a session file needs. Every member is a constant or a static read-only
 * array, so callers read them straight through the interface and nothing here holds state.
 */
using CircuitToolsV3.Properties;

namespace CircuitToolsV3.Interfaces;
public interface IConstants
{
    public const int MaximumVboCount = 12;
    public const int MaximumLapCount = 6;
    /// <summary>
    /// TimeSpan.TicksPerMillisecond is 10000, so this and TicksToMilliseconds (0.0001) are
    /// reciprocals: 250 ms becomes 2500000 ticks, and 2500000 ticks times 0.0001 gives 250 ms back.
    /// </summary>
    public const long MillisecondsToTicks = TimeSpan.TicksPerMillisecond;

    public const decimal TicksToMilliseconds = 0.0001M;

    public const int SecondsToMilliseconds = 1000;
    public const decimal MillisecondsToSeconds = 0.001M;

    public const int HdLiteSyncOffset = 350;

    public const int DefaultSampleRate = 10;

    /// <summary>
    /// Equals 1 / DefaultSampleRate: 10 samples per second leaves 0.1 s between samples.
    /// </summary>
    public const double DefaultSampleInterval = 0.1;

    public const int MaximumNumberOfEqualSectors = 20;

    public const int MaximumGateWidthMetres = 1000;

    /// <summary>
    /// One minute of latitude is one nautical mile, 1852 m, so a difference of 0.5 minutes spans
    /// 926 m.
    /// </summary>
    public const double DecimalMinutesToMetres = 1852;

    public const double MinimumSplitSpeedKmh = 0.8;

    public const double MinimumTimeForSameSplitSeconds = 5.0;

    public const double MinimumSpeedForMotionKmh = 0.8;

    /// <summary>
    /// All four suffixes begin with '|', a character that Windows does not allow in file names.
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

    public const string GraphNoValue = @"---";

    public const string English = "en-GB";
    public const string French = "fr-FR";
    public const string German = "de-DE";
    public const string Italian = "it-IT";
    public const string Portuguese = "pt-BR";
    public const string Spanish = "es-ES";
    public const string Japanese = "ja-JP";
    public const string Chinese = "zh-CN";

    /// <summary>
    /// Holds the eight culture constants above in a fixed order, with English first.
    /// </summary>
    public static readonly string[] Cultures =
    [
        English, French, German, Italian, Portuguese, Spanish, Japanese, Chinese
    ];

    /// <summary>
    /// Both palettes hold seven fully opaque #AARRGGBB strings, so any index that is valid for one
    /// is also valid for the other.
    /// </summary>
    public static readonly string[] Colours =
    ["#FFDD1010","#FF0752F3","#FF83F082",
        "#FF702B00","#FF949494","#FFFF7F55",
        "#FF07B132"];

    public static readonly string[] DarkColours =
    [
        "#FFFF3333", "#FF4499FF", "#FF44FF44",
        "#FFA15F00", "#FFCCCCCC", "#FFFF7744",
        "#FF33DD55"
    ];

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
    public const string MetadataFileExtension = ".metadata";
    public const string MediaFolderName = "media";
    public const string VideoFolderName = "video";

    public static class AutoUpdateState
    {
        public const string None = "None";
        public const string Checking = "Checking";
        public const string Errored = "Errored";
        public const string UpToDate = "UpToDate";
        /// <summary>
        /// The stored value is "Offered" rather than the member name, so any comparison has to use
        /// the constant and not a literal.
        /// </summary>
        public const string InstallOffered = "Offered";
    }

    /// <summary>
    /// These names are lower case except Elapsed, which is capitalised; Elapsed and Speed both
    /// contain a space.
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
