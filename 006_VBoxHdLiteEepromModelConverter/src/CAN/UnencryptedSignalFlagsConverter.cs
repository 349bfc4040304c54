/*
 * Converts unencrypted-signal flags between the EEPROM flag enumeration and the domain flag
 * enumeration. Each direction tests Required, Endian, Signed and Valid one at a time and sets the
 * matching flag on the other side, so the numeric values of the two enumerations do not need to
 * agree.
 */
using EeepromDataAccess=VBoxHdLite.DataAccess.CAN.UnencryptedSignalFlags;


namespace VBoxHdLite.EepromModelConverter.CAN
{
    public static class UnencryptedSignalFlagsConverter
    {
        public static VBoxHdLite.Model.CAN.UnencryptedSignalFlags ToDomain(this EeepromDataAccess eepromFlags)
        {
            // Starting from None means only the four tested flags carry over; any other bits set
            // in the stored value are dropped.
            var domainFlags = Model.CAN.UnencryptedSignalFlags.None;

            if ((eepromFlags & EeepromDataAccess.Required) != 0)
            {
                domainFlags |= Model.CAN.UnencryptedSignalFlags.Required;
            }
            if ((eepromFlags & EeepromDataAccess.Endian) != 0)
            {
                domainFlags |= Model.CAN.UnencryptedSignalFlags.Endian;
            }
            if ((eepromFlags & EeepromDataAccess.Signed) != 0)
            {
                domainFlags |= Model.CAN.UnencryptedSignalFlags.Signed;
            }
            if ((eepromFlags & EeepromDataAccess.Valid) != 0)
            {
                domainFlags |= Model.CAN.UnencryptedSignalFlags.Valid;
            }

            return domainFlags;
        }

        public static EeepromDataAccess ToEeprom(this VBoxHdLite.Model.CAN.UnencryptedSignalFlags domainFlags)
        {
            // The same four flags are mapped in reverse, so a domain value holding only other bits
            // is written as None.
            EeepromDataAccess eepromFlags = EeepromDataAccess.None;

            if ((domainFlags & Model.CAN.UnencryptedSignalFlags.Required) != 0)
            {
                eepromFlags |= EeepromDataAccess.Required;
            }
            if ((domainFlags & Model.CAN.UnencryptedSignalFlags.Endian) != 0)
            {
                eepromFlags |= EeepromDataAccess.Endian;
            }
            if ((domainFlags & Model.CAN.UnencryptedSignalFlags.Signed) != 0)
            {
                eepromFlags |= EeepromDataAccess.Signed;
            }
            if ((domainFlags & Model.CAN.UnencryptedSignalFlags.Valid) != 0)
            {
                eepromFlags |= EeepromDataAccess.Valid;
            }

            return eepromFlags;
        }
    }
}
