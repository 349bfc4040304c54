// Replacement written for this project: the outside library cannot be had.
// Plain (unencrypted) metadata of a configuration image: names of the CAN signals and the circuit.
using System.Reflection;
using System.Runtime.InteropServices;
using VBoxHdLite.DataAccess.CAN;

namespace VBoxHdLite.DataAccess.Metadata
{
    /// <summary>
    /// Names of one CAN signal slot as fixed-length UTF-8 strings, zero filled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SignalMetadataEeprom : IEquatable<SignalMetadataEeprom>
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Group;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Units;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Source;
        public byte IsMultiplexor;
        public SignalSourceType SourceType;
        public byte IsEncrypted;
        public byte IsIdExtended;

        public SignalMetadataEeprom(string name, string group, string units, string source, bool isMultiplexor, SignalSourceType sourceType, bool isEncrypted, bool isIdExtended)
        {
            Name = ToField(nameof(Name), name);
            Group = ToField(nameof(Group), group);
            Units = ToField(nameof(Units), units);
            Source = ToField(nameof(Source), source);
            IsMultiplexor = (byte)(isMultiplexor ? 1 : 0);
            SourceType = sourceType;
            IsEncrypted = (byte)(isEncrypted ? 1 : 0);
            IsIdExtended = (byte)(isIdExtended ? 1 : 0);
        }

        /// <summary>
        /// The metadata of an empty slot: empty strings, no flags.
        /// </summary>
        public static SignalMetadataEeprom GetSignalPlaceholder()
        {
            return new SignalMetadataEeprom(string.Empty, string.Empty, string.Empty, string.Empty, false, default, false, false);
        }

        private static byte[] ToField(string field, string text)
        {
            return ConversionHelperFunctions.ToFixedBytes(text, ConversionHelperFunctions.GetMarshalArrayLength<SignalMetadataEeprom>(field));
        }

        public bool Equals(SignalMetadataEeprom other)
        {
            return Same(Name, other.Name) && Same(Group, other.Group) && Same(Units, other.Units) && Same(Source, other.Source)
                && IsMultiplexor == other.IsMultiplexor && SourceType == other.SourceType
                && IsEncrypted == other.IsEncrypted && IsIdExtended == other.IsIdExtended;
        }

        private static bool Same(byte[] a, byte[] b) => (a ?? []).AsSpan().SequenceEqual(b ?? []);

        public override bool Equals(object obj) => obj is SignalMetadataEeprom other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Name == null ? 0 : Name.Length, IsMultiplexor, SourceType, IsEncrypted, IsIdExtended);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CanMetadataEeprom
    {
        /// <summary>The 2 multiplexor slots, then the 8 signal slots.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public SignalMetadataEeprom[] SignalMetadatas;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] VehicleEcuDatabaseVersion;

        public CanMetadataEeprom(SignalMetadataEeprom[] signalMetadatas, string vehicleEcuDatabaseVersion)
        {
            SignalMetadatas = ConversionHelperFunctions.FitToMarshaledArray<CanMetadataEeprom, SignalMetadataEeprom>(
                nameof(SignalMetadatas), signalMetadatas, SignalMetadataEeprom.GetSignalPlaceholder());
            VehicleEcuDatabaseVersion = ConversionHelperFunctions.ToFixedBytes(vehicleEcuDatabaseVersion,
                ConversionHelperFunctions.GetMarshalArrayLength<CanMetadataEeprom>(nameof(VehicleEcuDatabaseVersion)));
        }
    }

    /// <summary>
    /// What the writing program stores in the clear: circuit name, CAN signal names, its own version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SoftwareMetadataEeprom
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Circuit;
        public CanMetadataEeprom CanMetadata;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] SoftwareVersion;

        public SoftwareMetadataEeprom(byte[] circuit, CanMetadataEeprom canMetadata)
        {
            Circuit = ConversionHelperFunctions.FitToMarshaledArray<SoftwareMetadataEeprom, byte>(nameof(Circuit), circuit, 0);
            CanMetadata = canMetadata;
            var writer = Assembly.GetEntryAssembly() ?? typeof(SoftwareMetadataEeprom).Assembly;
            SoftwareVersion = ConversionHelperFunctions.ToFixedBytes(writer.GetName().Version?.ToString(),
                ConversionHelperFunctions.GetMarshalArrayLength<SoftwareMetadataEeprom>(nameof(SoftwareVersion)));
        }
    }
}
