/*
 * Reads the fixed-size byte fields of a stored signal's metadata as strings and booleans and
 * builds a StandaloneSignalMetadata from them. Text fields are UTF-8 decoded with trailing NULs
 * removed.
 */
using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.DataAccess.Metadata;

namespace VBoxHdLite.EepromModelConverter.Metadata
{
    public static class SignalMetadataConversion
    {
        public static string SourceAsString(this SignalMetadataEeprom eeprom)
        {
            return eeprom.Source.AsStringAndTrim();
        }

        public static string NameAsString(this SignalMetadataEeprom eeprom)
        {
            return eeprom.Name.AsStringAndTrim();
        }

        public static string GroupAsString(this SignalMetadataEeprom eeprom)
        {
            return eeprom.Group.AsStringAndTrim();
        }

        public static string UnitsAsString(this SignalMetadataEeprom eeprom)
        {
            return eeprom.Units.AsStringAndTrim();
        }

        public static bool IsMultiplexorAsBool(this SignalMetadataEeprom eeprom)
        {
            // Only a stored value of exactly 1 is true, so 2 reads as false; the same holds for
            // the encrypted and extended-ID flags below.
            return eeprom.IsMultiplexor == 1;
        }

        public static bool IsEncryptedAsBool(this SignalMetadataEeprom eeprom)
        {
            return eeprom.IsEncrypted == 1;
        }

        public static bool IsIdExtendedAsBool(this SignalMetadataEeprom eeprom)
        {
            return eeprom.IsIdExtended == 1;
        }

        public static StandaloneSignalMetadata ToStandaloneMetadata(this SignalMetadataEeprom eeprom)
        {
            // Group and the extended-ID flag are not passed to the standalone metadata.
            return new StandaloneSignalMetadata(eeprom.NameAsString(), eeprom.SourceAsString(), eeprom.UnitsAsString(), eeprom.IsMultiplexorAsBool(), eeprom.IsEncryptedAsBool());
        }
    }
}
