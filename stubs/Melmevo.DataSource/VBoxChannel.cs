// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using Melmevo.Core;

    /// <summary>
    /// The standard channels of a data file, one bit each, so a set of channels is one value.
    /// Several names stand for the same channel (e.g. <see cref="UTC"/>, <see cref="UtcTime"/>);
    /// each carries the channel's description, so whichever name a value prints as finds it.
    /// A channel that is not standard (calculated, CAN) is <see cref="Unknown"/> (= 0).
    /// </summary>
    [Flags]
    public enum VBoxChannel : long
    {
        Unknown = 0,
        None = Unknown,
        NotDefined = Unknown,
        Invalid = Unknown,
        Empty = Unknown,

        /// <summary>Satellites in use.</summary>
        [LocalizableDescription(nameof(ChannelNames.Satellites), typeof(ChannelNames))]
        Satellites = 1L << 0,

        /// <summary>UTC time of day in seconds since midnight.</summary>
        [LocalizableDescription(nameof(ChannelNames.UtcTime), typeof(ChannelNames))]
        UtcTime = 1L << 1,
        [LocalizableDescription(nameof(ChannelNames.UtcTime), typeof(ChannelNames))]
        UTC = UtcTime,
        [LocalizableDescription(nameof(ChannelNames.UtcTime), typeof(ChannelNames))]
        Time = UtcTime,
        [LocalizableDescription(nameof(ChannelNames.UtcTime), typeof(ChannelNames))]
        GPSTime = UtcTime,
        [LocalizableDescription(nameof(ChannelNames.UtcTime), typeof(ChannelNames))]
        TimeOfDay = UtcTime,
        [LocalizableDescription(nameof(ChannelNames.UtcTime), typeof(ChannelNames))]
        TimeSeconds = UtcTime,

        /// <summary>Latitude in minutes, north positive.</summary>
        [LocalizableDescription(nameof(ChannelNames.Latitude), typeof(ChannelNames))]
        Latitude = 1L << 2,
        [LocalizableDescription(nameof(ChannelNames.Latitude), typeof(ChannelNames))]
        LatitudeMinutes = Latitude,
        [LocalizableDescription(nameof(ChannelNames.Latitude), typeof(ChannelNames))]
        GPS_Latitude = Latitude,

        /// <summary>Longitude in minutes, east positive (turned round from the file).</summary>
        [LocalizableDescription(nameof(ChannelNames.Longitude), typeof(ChannelNames))]
        Longitude = 1L << 3,
        [LocalizableDescription(nameof(ChannelNames.Longitude), typeof(ChannelNames))]
        LongitudeMinutes = Longitude,
        [LocalizableDescription(nameof(ChannelNames.Longitude), typeof(ChannelNames))]
        GPS_Longitude = Longitude,

        /// <summary>Speed over ground in km/h.</summary>
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        Speed = 1L << 4,
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        Velocity = Speed,
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        GPS_Speed = Speed,
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        GPSSpeed = Speed,
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        GpsSpeed = Speed,
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        SpeedKph = Speed,
        [LocalizableDescription(nameof(ChannelNames.Speed), typeof(ChannelNames))]
        SpeedKMH = Speed,

        /// <summary>Heading in degrees.</summary>
        [LocalizableDescription(nameof(ChannelNames.Heading), typeof(ChannelNames))]
        Heading = 1L << 5,

        /// <summary>Height in metres.</summary>
        [LocalizableDescription(nameof(ChannelNames.Height), typeof(ChannelNames))]
        Height = 1L << 6,
        [LocalizableDescription(nameof(ChannelNames.Height), typeof(ChannelNames))]
        Altitude = Height,

        /// <summary>Vertical velocity in km/h.</summary>
        [LocalizableDescription(nameof(ChannelNames.VerticalVelocity), typeof(ChannelNames))]
        VerticalVelocity = 1L << 7,

        /// <summary>Longitudinal acceleration in g.</summary>
        [LocalizableDescription(nameof(ChannelNames.LongitudinalAcceleration), typeof(ChannelNames))]
        LongitudinalAcceleration = 1L << 8,
        [LocalizableDescription(nameof(ChannelNames.LongitudinalAcceleration), typeof(ChannelNames))]
        AccelerationRaw = LongitudinalAcceleration,

        /// <summary>Lateral acceleration in g.</summary>
        [LocalizableDescription(nameof(ChannelNames.LateralAcceleration), typeof(ChannelNames))]
        LateralAcceleration = 1L << 9,
        [LocalizableDescription(nameof(ChannelNames.LateralAcceleration), typeof(ChannelNames))]
        AccelerationSmoothed = LateralAcceleration,

        /// <summary>Number of the video file a sample belongs to.</summary>
        [LocalizableDescription(nameof(ChannelNames.FileNumber), typeof(ChannelNames))]
        FileNumber = 1L << 10,
        [LocalizableDescription(nameof(ChannelNames.FileNumber), typeof(ChannelNames))]
        AVIFileFrame = FileNumber,
        [LocalizableDescription(nameof(ChannelNames.FileNumber), typeof(ChannelNames))]
        File_Number = FileNumber,

        /// <summary>Time into the video file, in milliseconds.</summary>
        [LocalizableDescription(nameof(ChannelNames.ElapsedTime), typeof(ChannelNames))]
        ElapsedTime = 1L << 11,
        [LocalizableDescription(nameof(ChannelNames.ElapsedTime), typeof(ChannelNames))]
        CombinedTime = ElapsedTime,
        [LocalizableDescription(nameof(ChannelNames.ElapsedTime), typeof(ChannelNames))]
        Time_Elapsed = ElapsedTime,

        /// <summary>Non-zero when a sample holds valid data.</summary>
        [LocalizableDescription(nameof(ChannelNames.ValidData), typeof(ChannelNames))]
        ValidData = 1L << 12,
    }

    /// <summary>English names of the standard channels (the texts of their descriptions).</summary>
    internal static class ChannelNames
    {
        public static string Satellites => "Satellites";

        public static string UtcTime => "UTC time";

        public static string Latitude => "Latitude";

        public static string Longitude => "Longitude";

        public static string Speed => "Speed";

        public static string Heading => "Heading";

        public static string Height => "Height";

        public static string VerticalVelocity => "Vertical velocity";

        public static string LongitudinalAcceleration => "Longitudinal acceleration";

        public static string LateralAcceleration => "Lateral acceleration";

        public static string FileNumber => "Video file number";

        public static string ElapsedTime => "Video time";

        public static string ValidData => "Valid data";
    }
}
