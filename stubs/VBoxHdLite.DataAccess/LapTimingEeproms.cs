// Replacement written for this project: the outside library cannot be had.
using System.Runtime.InteropServices;

namespace VBoxHdLite.DataAccess.LapTiming
{
    public enum EepromGateType : byte { None, StartFinish, StartOnly, Finish, Split1 }

    [Flags]
    public enum EepromGateFlags : byte
    {
        None = 0,
        UseWidthDistances = 1,
        IsRotated = 2,
    }

    /// <summary>
    /// One timing gate: its type, a point and the point before it (giving the direction), in minutes x 10^5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GateConfigEeprom
    {
        public GateConfigEeprom(EepromGateType type, byte ignorePassesCount, EepromGateFlags flags, int gateWidth_mm, int latitudeMinutesx10E5,
            int longitudeMinutesx10E5, int previousLatitudeMinutesx10E5, int previousLongitudeMinutesx10E5)
        {
            Type = type;
            IgnorePassesCount = ignorePassesCount;
            Flags = flags;
            GateWidth_mm = gateWidth_mm;
            LatitudeMinutesx10E5 = latitudeMinutesx10E5;
            LongitudeMinutesx10E5 = longitudeMinutesx10E5;
            PreviousLatitudeMinutesx10E5 = previousLatitudeMinutesx10E5;
            PreviousLongitudeMinutesx10E5 = previousLongitudeMinutesx10E5;
        }

        public EepromGateType Type { get; }
        public byte IgnorePassesCount { get; }
        public EepromGateFlags Flags { get; }
        public int GateWidth_mm { get; }
        public int LatitudeMinutesx10E5 { get; }
        public int LongitudeMinutesx10E5 { get; }
        public int PreviousLatitudeMinutesx10E5 { get; }
        public int PreviousLongitudeMinutesx10E5 { get; }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LapTimingEeprom
    {
        public GateConfigEeprom StartFinish;
        public GateConfigEeprom Finish;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public GateConfigEeprom[] Splits;
    }
}
