// Replacement written for this project: the outside library cannot be had.
using Melmevo.DataSource;

namespace VBoxHdLite.Model.CAN
{
    public enum SourceType { Bosch, Delphi, Conti, Other, User }

    [Flags]
    public enum UnencryptedSignalFlags
    {
        None = 0,
        Required = 1,
        Endian = 2,
        Signed = 4,
        Valid = 8,
    }

    /// <summary>A CAN signal picked for logging, with the names shown for it.</summary>
    public interface ICanSignal
    {
        string Name { get; }
        string Group { get; }
        string Units { get; }
        string Source { get; }
        SourceType SourceType { get; }
        bool IsMultiplexor { get; }
        bool IsEncrypted { get; }
        bool IsIdExtended { get; }
    }

    /// <summary>A signal from the vehicle database whose decoding stays opaque bytes.</summary>
    public interface IEncryptedCanSignal : ICanSignal
    {
        float Factor { get; }
        float Offset { get; }
        float Maximum { get; }
        float Minimum { get; }
        /// <summary>The opaque decoding bytes (40).</summary>
        byte[] Data { get; }
    }

    /// <summary>A signal whose decoding is given in the clear.</summary>
    public interface IUnencryptedCanSignal : ICanSignal
    {
        float Factor { get; }
        float Offset { get; }
        float Maximum { get; }
        float Minimum { get; }
        UnencryptedSignalFlags Flags { get; }
        byte Length { get; }
        byte StartBit { get; }
        /// <summary>The identifier without the extended flag (up to 29 bits).</summary>
        int ID { get; }
        byte DLC { get; }
        MultiplexorType MultiplexorType { get; }
        /// <summary>The multiplexor value the signal is sent under; null unless multiplexed.</summary>
        float? MultiplexorValue { get; }
    }

    public abstract class CanSignal : ICanSignal
    {
        protected CanSignal(float factor, float offset, float maximum, float minimum, string name, string featureGroup, string units, string source,
            SourceType sourceType, bool isMultiplexor, bool isEncrypted, bool isIdExtended)
        {
            Factor = factor;
            Offset = offset;
            Maximum = maximum;
            Minimum = minimum;
            Name = name;
            Group = featureGroup;
            Units = units;
            Source = source;
            SourceType = sourceType;
            IsMultiplexor = isMultiplexor;
            IsEncrypted = isEncrypted;
            IsIdExtended = isIdExtended;
        }

        public float Factor { get; }
        public float Offset { get; }
        public float Maximum { get; }
        public float Minimum { get; }
        public string Name { get; }
        public string Group { get; }
        public string Units { get; }
        public string Source { get; }
        public SourceType SourceType { get; }
        public bool IsMultiplexor { get; }
        public bool IsEncrypted { get; }
        public bool IsIdExtended { get; }
    }

    public class EncryptedCanSignal : CanSignal, IEncryptedCanSignal
    {
        public EncryptedCanSignal(byte[] data, float factor, float offset, float maximum, float minimum, string name, string featureGroup, string units,
            string source, SourceType sourceType, bool isMultiplexor, bool isEncrypted, bool isIdExtended)
            : base(factor, offset, maximum, minimum, name, featureGroup, units, source, sourceType, isMultiplexor, isEncrypted, isIdExtended)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class UnencryptedCanSignal : CanSignal, IUnencryptedCanSignal
    {
        public UnencryptedCanSignal(UnencryptedSignalFlags flags, byte length, byte startBit, int iD, byte dLC, MultiplexorType multiplexorType,
            float? multiplexorValue, float factor, float offset, float maximum, float minimum, string name, string featureGroup, string units,
            string source, SourceType sourceType, bool isMultiplexor, bool isEncrypted, bool isIdExtended)
            : base(factor, offset, maximum, minimum, name, featureGroup, units, source, sourceType, isMultiplexor, isEncrypted, isIdExtended)
        {
            Flags = flags;
            Length = length;
            StartBit = startBit;
            ID = iD;
            DLC = dLC;
            MultiplexorType = multiplexorType;
            MultiplexorValue = multiplexorValue;
        }

        public UnencryptedSignalFlags Flags { get; }
        public byte Length { get; }
        public byte StartBit { get; }
        public int ID { get; }
        public byte DLC { get; }
        public MultiplexorType MultiplexorType { get; }
        public float? MultiplexorValue { get; }
    }
}
