/*
 * Maps the sensor orientation between the EEPROM enum and the domain settings, with Standard as
 * the fallback in both directions.
 */
using VBoxHdLite.DataAccess;
using VBoxHdLite.Model;

namespace VBoxHdLite.EepromModelConverter
{
    internal static class OrientationConversion
    {
        internal static OrientationSettings ToDomain(this OrientationEnum eeprom)
        {
            switch (eeprom)
            {
                case OrientationEnum.Standard:
                    return new OrientationSettings(OrientationValuesEnum.Standard);
                case OrientationEnum.Inverted:
                    return new OrientationSettings(OrientationValuesEnum.Inverted);
                case OrientationEnum.MelmevoInverted:
                    return new OrientationSettings(OrientationValuesEnum.MelmevoInverted);
                // Any unrecognised stored value reads as Standard.
                default:
                    return new OrientationSettings(OrientationValuesEnum.Standard);
            }
        }

        internal static OrientationEnum ToEeprom(this OrientationSettings domain)
        {
            switch (domain.SelectedOrientationOption)
            {
                case OrientationValuesEnum.MelmevoInverted:
                    return OrientationEnum.MelmevoInverted;
                case OrientationValuesEnum.Inverted:
                    return OrientationEnum.Inverted;
                case OrientationValuesEnum.Standard:
                // Standard and any unlisted domain value are written as Standard, so a read and
                // write round trip cannot keep an unknown value.
                default:
                    return OrientationEnum.Standard;
            }
        }
    }
}
