// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;

    /// <summary>
    /// The standard channels of a data file, one bit each, so a set of channels is one value.
    /// Several names stand for the same channel (e.g. <see cref="UTC"/>, <see cref="UtcTime"/>).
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
        Satellites = 1L << 0,

        /// <summary>UTC time of day in seconds since midnight.</summary>
        UtcTime = 1L << 1,
        UTC = UtcTime,
        Time = UtcTime,
        GPSTime = UtcTime,
        TimeOfDay = UtcTime,
        TimeSeconds = UtcTime,

        /// <summary>Latitude in minutes, north positive.</summary>
        Latitude = 1L << 2,
        LatitudeMinutes = Latitude,
        GPS_Latitude = Latitude,

        /// <summary>Longitude in minutes, east positive (turned round from the file).</summary>
        Longitude = 1L << 3,
        LongitudeMinutes = Longitude,
        GPS_Longitude = Longitude,

        /// <summary>Speed over ground in km/h.</summary>
        Speed = 1L << 4,
        Velocity = Speed,
        GPS_Speed = Speed,
        GPSSpeed = Speed,
        GpsSpeed = Speed,
        SpeedKph = Speed,
        SpeedKMH = Speed,

        /// <summary>Heading in degrees.</summary>
        Heading = 1L << 5,

        /// <summary>Height in metres.</summary>
        Height = 1L << 6,
        Altitude = Height,

        /// <summary>Vertical velocity in km/h.</summary>
        VerticalVelocity = 1L << 7,

        /// <summary>Longitudinal acceleration in g.</summary>
        LongitudinalAcceleration = 1L << 8,
        AccelerationRaw = LongitudinalAcceleration,

        /// <summary>Lateral acceleration in g.</summary>
        LateralAcceleration = 1L << 9,
        AccelerationSmoothed = LateralAcceleration,

        /// <summary>Number of the video file a sample belongs to.</summary>
        FileNumber = 1L << 10,
        File_Number = FileNumber,

        /// <summary>Time into the video file, in milliseconds.</summary>
        ElapsedTime = 1L << 11,
        Time_Elapsed = ElapsedTime,

        /// <summary>Non-zero when a sample holds valid data.</summary>
        ValidData = 1L << 12,
    }
}
