// Replacement written for this project: the outside library cannot be had.
using GalaSoft.MvvmLight.Ioc;

namespace VBoxHdLite.Model.GNSS
{
    /// <summary>Satellite system identifiers as in the receiver's configuration blocks.</summary>
    public enum GnssSystemIdentifier : byte { Gps = 0, Sbas = 1, Galileo = 2, BeiDou = 3, Imes = 4, Qzss = 5, Glonass = 6 }

    public class GnssSettings
    {
        [PreferredConstructor]
        public GnssSettings(GnssPreambleSettings gnssPreamble) : this(gnssPreamble, new List<GnssSystemSettings>(), 0, TimeSpan.Zero)
        {
        }

        public GnssSettings(GnssPreambleSettings gnssPreamble, List<GnssSystemSettings> gnssSystemsSettings, int leapSeconds, TimeSpan localTimeOffset)
        {
            GnssPreamble = gnssPreamble;
            GnssSystemsSettings = gnssSystemsSettings;
            LeapSeconds = leapSeconds;
            LocalTimeOffset = localTimeOffset;
        }

        public GnssPreambleSettings GnssPreamble { get; }
        /// <summary>One entry per satellite system the receiver is configured for.</summary>
        public List<GnssSystemSettings> GnssSystemsSettings { get; }
        public int LeapSeconds { get; set; }
        public TimeSpan LocalTimeOffset { get; set; }
    }

    public class GnssPreambleSettings
    {
        [PreferredConstructor]
        public GnssPreambleSettings() : this(0, 0, 0, 0)
        {
        }

        public GnssPreambleSettings(byte messageVersion, byte numberOfTrackingChannelsAvailable, byte numberOfTrackingChannelsToUse, byte configBlockCount)
        {
            MessageVersion = messageVersion;
            NumberOfTrackingChannelsAvailable = numberOfTrackingChannelsAvailable;
            NumberOfTrackingChannelsToUse = numberOfTrackingChannelsToUse;
            ConfigBlockCount = configBlockCount;
        }

        public byte MessageVersion { get; set; }
        public byte NumberOfTrackingChannelsAvailable { get; set; }
        public byte NumberOfTrackingChannelsToUse { get; set; }
        public byte ConfigBlockCount { get; set; }
    }

    public class GnssSystemSettings
    {
        public GnssSystemSettings(GnssSystemIdentifier systemIdentifier, byte minTrack, byte maxTrack, byte reserved, uint configFlag)
        {
            SystemIdentifier = systemIdentifier;
            MinTrack = minTrack;
            MaxTrack = maxTrack;
            Reserved = reserved;
            ConfigFlag = configFlag;
        }

        public GnssSystemIdentifier SystemIdentifier { get; }
        /// <summary>Tracking channels reserved for the system.</summary>
        public byte MinTrack { get; set; }
        /// <summary>Most tracking channels the system may use.</summary>
        public byte MaxTrack { get; set; }
        public byte Reserved { get; }
        public uint ConfigFlag { get; set; }
    }
}
