// Replacement written for this project: the outside library cannot be had.
// Field set as in the public UBX-CFG-GNSS message: a preamble and one block per satellite system.
using System.Runtime.InteropServices;

namespace VBoxHdLite.DataAccess.GNSS
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GnssPreambleEeprom
    {
        public byte messageVersion;
        public byte numberOfTrackingChannelsAvailable;
        public byte numberOfTrackingChannelstoUse;
        public byte numConfigBlocks;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GnssSystemEeprom
    {
        public byte systemIdentifier;
        public byte minTrackingChannels;
        public byte maxTrackingChannls;
        public byte reserved;
        public uint configFlag;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GnssEeprom
    {
        public GnssPreambleEeprom gnssPreamble;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public GnssSystemEeprom[] gnssSystemConfigs;
        public int leapTimeMs;
        public int localTimeOffsetMilliseconds;
    }
}
