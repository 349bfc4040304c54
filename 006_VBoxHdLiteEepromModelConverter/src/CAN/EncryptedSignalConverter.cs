/*
 * Maps encrypted CAN signals between the EEPROM structure with its metadata entry and the domain
 * object. The encrypted payload sits in three separate structure arrays. Reading concatenates
 * Data1, Data2 and Data3 into one array. Writing splits the domain Data back into arrays sized
 * from the structure's marshal lengths. Factor, offset and limits are copied directly, while name,
 * group, units, source and flags come only from the metadata entry.
 */
using System;
using System.Linq;
using Melmevo.Core;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.CAN;
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.DataAccess.Model.CAN;
using VBoxHdLite.EepromModelConverter.Metadata;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    internal static class EncryptedSignalConverter
    {
        internal static EncryptedCanSignal ToDomain(this (IEncryptedSignalEeprom encryptedEeprom, SignalMetadataEeprom metadataEeprom) eeprom)
        {
            return new EncryptedCanSignal(
                data: eeprom.encryptedEeprom.Data1.Concat(eeprom.encryptedEeprom.Data2).Concat(eeprom.encryptedEeprom.Data3).ToArray(),
                factor: eeprom.encryptedEeprom.Factor,
                offset: eeprom.encryptedEeprom.Offset,
                maximum: eeprom.encryptedEeprom.Maximum,
                minimum: eeprom.encryptedEeprom.Minimum,
                name: eeprom.metadataEeprom.NameAsString(),
                featureGroup: eeprom.metadataEeprom.GroupAsString(),
                units: eeprom.metadataEeprom.UnitsAsString(),
                source: eeprom.metadataEeprom.SourceAsString(),
                sourceType: eeprom.metadataEeprom.SourceType.ToDomain(),
                isMultiplexor: eeprom.metadataEeprom.IsMultiplexorAsBool(),
                isEncrypted: eeprom.metadataEeprom.IsEncryptedAsBool(), 
                isIdExtended: eeprom.metadataEeprom.IsIdExtendedAsBool());
        }

        public static byte[] ToByteArray(this IEncryptedCanSignal domain)
        {
            return domain.ToEeprom().StructureToByteArray();
        }

        public static EncryptedSignalEeprom ToEeprom(this IEncryptedCanSignal domain)
        {
            // Sizes follow the marshalling lengths of the structure fields, so the split matches
            // the structure layout. Data must hold at least the sum of the three lengths, or
            // Array.Copy throws. Any bytes beyond that sum are dropped.
            var data1 = new byte[ConversionHelperFunctions.GetMarshalArrayLength<EncryptedSignalEeprom>(nameof(EncryptedSignalEeprom.data1))];
            var data2 = new byte[ConversionHelperFunctions.GetMarshalArrayLength<EncryptedSignalEeprom>(nameof(EncryptedSignalEeprom.data2))];
            var data3 = new byte[ConversionHelperFunctions.GetMarshalArrayLength<EncryptedSignalEeprom>(nameof(EncryptedSignalEeprom.data3))];
            System.Array.Copy(domain.Data, 0, data1, 0, data1.Length);
            System.Array.Copy(domain.Data, data1.Length, data2, 0, data2.Length);
            System.Array.Copy(domain.Data, data1.Length + data2.Length, data3, 0, data3.Length);
            return new EncryptedSignalEeprom(
                data1: data1,
                factor: domain.Factor,
                offset: domain.Offset,
                data2: data2,
                maximum: domain.Maximum,
                minimum: domain.Minimum,

                data3: data3
                );
        }
    }
}
