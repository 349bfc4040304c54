// Replacement written for this project: the outside library cannot be had.
// Image layout (this replacement's own): 32-byte header, fixed encrypted-payload slot, plain metadata.
using System.Runtime.InteropServices;
using VBoxHdLite.DataAccess.Metadata;

namespace VBoxHdLite.DataAccess
{
    public enum FileTypeEnum : byte { RLConfig = 1 }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MelmeVoConfigHeaderEeprom
    {
        public FileTypeEnum type;
        /// <summary>Length of the encrypted payload in bytes.</summary>
        public uint payLoadLength;
        public byte fileVerion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] payLoadVersion;
        /// <summary>CRC-16 (polynomial 0x1021, start 0) of the encrypted payload.</summary>
        public ushort payLoadChecksum;
        /// <summary>The random part of the 3DES key that the payload is encrypted with.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] keyPart;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public byte[] reserved;
    }

    /// <summary>
    /// A whole configuration image (device memory or .rlc file).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RootEeprom
    {
        public const int PayloadSlotLength = 1024;

        public MelmeVoConfigHeaderEeprom Header;
        /// <summary>The encrypted settings, zero filled after <c>Header.payLoadLength</c> bytes.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PayloadSlotLength)]
        public byte[] Payload;
        public SoftwareMetadataEeprom SoftwareMetadata;

        public RootEeprom(MelmeVoConfigHeaderEeprom header, byte[] payload, SoftwareMetadataEeprom softwareMetadata)
        {
            Header = header;
            Payload = ConversionHelperFunctions.FitToMarshaledArray<RootEeprom, byte>(nameof(Payload), payload, 0);
            SoftwareMetadata = softwareMetadata;
        }

        /// <summary>The encrypted payload without the slot's filling.</summary>
        public byte[] GetEncryptedPayload() => Payload.Take((int)Header.payLoadLength).ToArray();
    }
}
