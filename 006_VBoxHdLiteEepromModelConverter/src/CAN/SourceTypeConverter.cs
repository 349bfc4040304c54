/*
 * Translates signal source types between the EEPROM enumeration and the domain enumeration,
 * matching Bosch, Delphi, Conti and Other by name.
 */
using VBoxHdLite.DataAccess.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    internal static class SourceTypeConverter
    {
        internal static Model.CAN.SourceType ToDomain(this SignalSourceType sourceType)
        {
            switch (sourceType)
            {
                case SignalSourceType.Bosch: return Model.CAN.SourceType.Bosch;
                case SignalSourceType.Delphi: return Model.CAN.SourceType.Delphi;
                case SignalSourceType.Conti: return Model.CAN.SourceType.Conti;
                case SignalSourceType.Other: return Model.CAN.SourceType.Other;
                // Any other value, including User itself and undefined numbers read from storage,
                // becomes User, so an unexpected stored value does not throw.
                default: return Model.CAN.SourceType.User;
            }
        }

        internal static SignalSourceType ToEeprom(this Model.CAN.SourceType sourceType)
        {
            switch (sourceType)
            {
                case Model.CAN.SourceType.Bosch: return SignalSourceType.Bosch;
                case Model.CAN.SourceType.Delphi: return SignalSourceType.Delphi;
                case Model.CAN.SourceType.Conti: return SignalSourceType.Conti;
                case Model.CAN.SourceType.Other: return SignalSourceType.Other;
                // This mirrors the read mapping, so the four named sources round-trip unchanged
                // and every other value is written as User.
                default: return SignalSourceType.User;
            }
        }
    }
}
