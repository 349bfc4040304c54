/*
 * Declares the two-way conversion between the whole settings model and the EEPROM settings
 * structure with its software metadata. Reading also takes a CAN mapper, and writing returns both
 * parts together.
 */
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter
{
    public interface IDomainConverter
    {
        SettingsModel CreateDomain(SettingsConfigurationStruct dataStruct, SoftwareMetadataEeprom softwareMetadata, ICanDomainToViewModelMapper mapper);
        
        (SettingsConfigurationStruct Structure, SoftwareMetadataEeprom SoftwareMetadata) CreateEeproms(SettingsModel domain);
    }
}
