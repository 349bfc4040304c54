/*
 * Converts between the whole SettingsModel and the EEPROM pair of SettingsConfigurationStruct plus
 * SoftwareMetadataEeprom. CreateEeproms runs each section's ToEeprom extension and assembles the
 * system settings struct from orientation, log mode, serial and lap timing parts. Text that does
 * not fit the struct, such as the circuit name and the CAN signal metadata, goes into the software
 * metadata. CreateDomain reverses this, reading the circuit name back from that metadata and
 * passing the mapper on to the CAN conversion.
 */
using VBoxHdLite.EepromModelConverter.CAN;
using VBoxHdLite.EepromModelConverter.GNSS;
using VBoxHdLite.EepromModelConverter.LapTiming;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;
using eeprom = VBoxHdLite.DataAccess;

namespace VBoxHdLite.EepromModelConverter
{
    public class DomainConverter : IDomainConverter
    {
        public (eeprom.SettingsConfigurationStruct Structure, eeprom.Metadata.SoftwareMetadataEeprom SoftwareMetadata) CreateEeproms(SettingsModel domain)
        {
            // The log mode conversion is applied to a fresh struct only to obtain its log fields;
            // orientation, serial and lap data are supplied separately below.
            var slsStruct = domain.LogModeSettings.ToEeprom(new eeprom.SystemSettingsEeprom());
            var (lapTimingStruct, circuitName) = domain.LapTimingSettings.ToEepromWithMetadata();

            var systemSettingsStruct = new eeprom.SystemSettingsEeprom(domain.OrientationSettings.ToEeprom(),
                slsStruct.LogMode,
                slsStruct.DisableManualOverride,
                slsStruct.StartLoggingSpeedKmH,
                slsStruct.StopLoggingDelaySeconds,
                domain.SerialSettings.ToEeprom(),
                lapTimingStruct,
                0);
            var (canStructure, canMetadata) = domain.CanSettings.ToEepromWithMetadata();

            var softwareMetadata = new eeprom.Metadata.SoftwareMetadataEeprom(circuitName, canMetadata);

            return (new eeprom.SettingsConfigurationStruct(domain.GnssSettings.ToEeprom(), canStructure, systemSettingsStruct), softwareMetadata);
        }

        public SettingsModel CreateDomain(eeprom.SettingsConfigurationStruct dataStruct, eeprom.Metadata.SoftwareMetadataEeprom softwareMetadata, ICanDomainToViewModelMapper mapper)
        {
            // Lap timing needs both the struct's gate data and the circuit name bytes held in the
            // software metadata.
            return new SettingsModel(dataStruct.SystemSettings.Orientation.ToDomain(),
                dataStruct.SystemSettings.ToLogModeDomain(),
                dataStruct.GnssConfig.ToDomain(),
                (dataStruct.CanStructure, softwareMetadata.CanMetadata).ToDomain(mapper),
                dataStruct.SystemSettings.SerialSettings.ToDomain(),
                dataStruct.SystemSettings.LapData.ToDomain(softwareMetadata.Circuit));
        }
    }
}
