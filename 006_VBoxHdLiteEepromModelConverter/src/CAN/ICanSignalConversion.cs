/*
 * Serialises a CAN signal to its EEPROM bytes by dispatching on whether it is encrypted or
 * unencrypted, and can pair those bytes with a SignalMetadataEeprom built from the signal's
 * descriptive fields.
 */
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    public static class ICanSignalConversion
    {
        public static byte[] ToByteArray(this ICanSignal signal)
        {
            // The encrypted check runs first, so a signal implementing both interfaces takes the
            // encrypted converter.
            if (signal is IEncryptedCanSignal)
            {
                return EncryptedSignalConverter.ToByteArray(signal as IEncryptedCanSignal);
            }
            if (signal is IUnencryptedCanSignal)
            {
                return UnencryptedSignalConverter.ToByteArray(signal as IUnencryptedCanSignal);
            }

            // A signal of neither kind yields 56 zero bytes.
            return new byte[56];
        }

        public static (byte[] SignalBytes, SignalMetadataEeprom Metadata) ToByteArrayPlusMetadata(this ICanSignal signal)
        {
            return (ToByteArray(signal), new SignalMetadataEeprom(signal.Name, signal.Group, signal.Units, signal.Source, signal.IsMultiplexor, signal.SourceType.ToEeprom(), signal.IsEncrypted, signal.IsIdExtended));
        }
    }
}
