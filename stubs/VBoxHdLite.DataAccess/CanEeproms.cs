// Replacement written for this project: the outside library cannot be had.
// The byte layout is this replacement's own (Pack = 1); the callers fix the 56-byte signal records,
// 2 multiplexor and 8 signal slots, and the 0xFF marker of unencrypted records.
using System.Runtime.InteropServices;

namespace VBoxHdLite.DataAccess.CAN
{
    public enum SignalSourceType : byte { Bosch, Delphi, Conti, Other, User }

    [Flags]
    public enum UnencryptedSignalFlags : byte
    {
        None = 0,
        Required = 1,
        Endian = 2,
        Signed = 4,
        Valid = 8,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CanBusEeprom
    {
        /// <summary>Bit rate in bit/s.</summary>
        public uint BaudRate;
        public byte CanTermination;
        public byte CanAcknowledgement;
    }

    /// <summary>
    /// CAN bus settings and the raw 56-byte signal records: 2 multiplexor slots, then 8 signal slots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CanEeprom
    {
        public CanBusEeprom Bus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Reserved;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2 * 56)]
        public byte[] Multiplexors;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8 * 56)]
        public byte[] Signals;
    }
}

namespace VBoxHdLite.DataAccess.Model.CAN
{
    using VBoxHdLite.DataAccess.CAN;

    public interface IEncryptedSignalEeprom
    {
        byte[] Data1 { get; }
        float Factor { get; }
        float Offset { get; }
        byte[] Data2 { get; }
        float Maximum { get; }
        float Minimum { get; }
        byte[] Data3 { get; }
    }

    /// <summary>
    /// A signal record whose bit position and ID are opaque (encrypted) bytes; only the scaling is plain.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EncryptedSignalEeprom : IEncryptedSignalEeprom
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] data1;
        private float factor;
        private float offset;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] data2;
        private float maximum;
        private float minimum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] data3;

        public EncryptedSignalEeprom(byte[] data1, float factor, float offset, byte[] data2, float maximum, float minimum, byte[] data3)
        {
            this.data1 = data1;
            this.factor = factor;
            this.offset = offset;
            this.data2 = data2;
            this.maximum = maximum;
            this.minimum = minimum;
            this.data3 = data3;
        }

        public byte[] Data1 => data1;
        public float Factor => factor;
        public float Offset => offset;
        public byte[] Data2 => data2;
        public float Maximum => maximum;
        public float Minimum => minimum;
        public byte[] Data3 => data3;
    }

    public interface IUnencryptedSignalEeprom
    {
        float Minimum { get; }
        float Maximum { get; }
        UnencryptedSignalFlags Flags { get; }
        byte Length { get; }
        byte StartBit { get; }
        float Factor { get; }
        float Offset { get; }
        /// <summary>Bit 31 set: extended (29-bit) identifier.</summary>
        int ID { get; }
        byte DLC { get; }
        byte MultiplexorType { get; }
        float MultiplexorValue { get; }
    }

    /// <summary>
    /// A plain signal record. Its first byte is always 0xFF, which tells it from an encrypted record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UnencryptedSignalEeprom : IUnencryptedSignalEeprom
    {
        public const byte Marker = 0xFF;

        private byte marker;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public byte[] Padding0;
        private float minimum;
        private float maximum;
        private UnencryptedSignalFlags flags;
        private byte length;
        private byte startBit;
        private float factor;
        private float offset;
        private int iD;
        private byte dLC;
        private byte multiplexorType;
        private float multiplexorValue;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        private byte[] reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Padding1;

        public UnencryptedSignalEeprom(byte[] padding0, float minimum, float maximum, UnencryptedSignalFlags flags, byte length, byte startBit,
            float factor, float offset, int iD, byte dLC, byte multiplexorType, float multiplexorValue, byte[] reserved, byte[] padding1)
        {
            marker = Marker;
            Padding0 = padding0;
            this.minimum = minimum;
            this.maximum = maximum;
            this.flags = flags;
            this.length = length;
            this.startBit = startBit;
            this.factor = factor;
            this.offset = offset;
            this.iD = iD;
            this.dLC = dLC;
            this.multiplexorType = multiplexorType;
            this.multiplexorValue = multiplexorValue;
            this.reserved = reserved;
            Padding1 = padding1;
        }

        public float Minimum => minimum;
        public float Maximum => maximum;
        public UnencryptedSignalFlags Flags => flags;
        public byte Length => length;
        public byte StartBit => startBit;
        public float Factor => factor;
        public float Offset => offset;
        public int ID => iD;
        public byte DLC => dLC;
        public byte MultiplexorType => multiplexorType;
        public float MultiplexorValue => multiplexorValue;
    }
}
