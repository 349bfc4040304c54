/*
 * Reads the signal list, software version and ECU database version text out of the stored software
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.DataAccess.Metadata;

namespace VBoxHdLite.EepromModelConverter.Metadata
{
    public static class SoftwareMetadataConversion
    {
        public static List<StandaloneSignalMetadata> GetStandAloneSignalMetadatas(this SoftwareMetadataEeprom eeprom)
        {
            List<StandaloneSignalMetadata> result = new List<StandaloneSignalMetadata>();

            // Placeholder entries are skipped by value equality against the placeholder signal,
            // which is fetched anew for each element.
            foreach (SignalMetadataEeprom signalMetadataEeprom in eeprom.CanMetadata.SignalMetadatas.Where(x => !x.Equals(SignalMetadataEeprom.GetSignalPlaceholder())))
            {
                result.Add(signalMetadataEeprom.ToStandaloneMetadata());
            }

            return result;
        }

        public static Version GetSoftwareVersion(this SoftwareMetadataEeprom eeprom)
        {
            // Text that does not parse as a Version, including empty text, gives null; "1.2.3"
            // gives version 1.2.3.
            if (!Version.TryParse(eeprom.SoftwareVersion.AsStringAndTrim(), out Version version)) { return null; }

            return version;
        }

        public static string GetVehicleEcuDatabaseVersionString(this SoftwareMetadataEeprom eeprom)
        {
            return eeprom.CanMetadata.VehicleEcuDatabaseVersion.AsStringAndTrim();
        }
    }
}
