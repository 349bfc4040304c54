/*
 * Maps CAN bus settings between the EEPROM struct and the domain model in both directions,
 * converting the numeric baud rate through int and the two one-byte flags to and from booleans.
 */
using VBoxHdLite.DataAccess.CAN;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    internal static class CanBusConversion
    {
        internal static CanBusSettings ToDomain(this CanBusEeprom eeprom)
        {
            // Any nonzero flag byte reads as true, and ToEeprom writes only 1 or 0, so a stored 2
            // comes back as true and is saved as 1.
            return new CanBusSettings((BaudRateOptionsEnum)(int)eeprom.BaudRate, eeprom.CanTermination != 0, eeprom.CanAcknowledgement != 0);
        }

        internal static CanBusEeprom ToEeprom(this CanBusSettings domain)
        {
            return new CanBusEeprom()
            {
                BaudRate = (uint)(int)domain.BaudRate,
                CanAcknowledgement = (byte)(domain.Acknowledgement ? 1 : 0),
                CanTermination = (byte)(domain.Termination ? 1 : 0),
            };
        }
    }
}
