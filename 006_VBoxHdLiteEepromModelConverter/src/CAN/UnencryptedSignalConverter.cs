/*
 * Maps unencrypted CAN signal definitions between the EEPROM structure with its metadata entry and
 * the domain object. The stored ID carries a marker in its top bit: reading masks it off, and
 * writing sets it from IsIdExtended. A multiplexor value is kept only for multiplexed signals.
 * Writing fills both padding arrays with random bytes, so encoding the same signal twice yields
 * different bytes.
 */
using System;
using Melmevo.Core;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.CAN;
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.DataAccess.Model.CAN;
using VBoxHdLite.EepromModelConverter.Metadata;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    internal static class UnencryptedSignalConverter
    {
        internal static UnencryptedCanSignal ToDomain(this (IUnencryptedSignalEeprom unencryptedEeprom, SignalMetadataEeprom metadataEeprom) eeprom)
        {
            Model.CAN.UnencryptedSignalFlags flagsDomain = UnencryptedSignalFlagsConverter.ToDomain(eeprom.unencryptedEeprom.Flags);
            byte length = eeprom.unencryptedEeprom.Length;
            byte startBit = eeprom.unencryptedEeprom.StartBit;
            // This keeps the low 29 bits, so a stored 0x8000_0123 reads back as 0x123. Whether the
            // ID is extended comes from the metadata flag, not from the masked bit.
            int id = eeprom.unencryptedEeprom.ID & 0x1fff_ffff;
            byte dlc = eeprom.unencryptedEeprom.DLC;
            byte muxType = eeprom.unencryptedEeprom.MultiplexorType;
            // Signals of any other multiplexor type get null, so whatever is stored in the value
            // field is discarded for them.
            float? muxValue = eeprom.unencryptedEeprom.MultiplexorType== (byte)Melmevo.DataSource.MultiplexorType.Multiplexed? eeprom.unencryptedEeprom.MultiplexorValue:(float?)null;
                return new UnencryptedCanSignal(
                flags: flagsDomain,
                length: length,
                startBit: startBit,
                iD: id,
                dLC: dlc,
                multiplexorType: (Melmevo.DataSource.MultiplexorType)muxType,
                multiplexorValue: muxValue,
                factor: eeprom.unencryptedEeprom.Factor, 
                offset: eeprom.unencryptedEeprom.Offset,
                maximum: eeprom.unencryptedEeprom.Maximum,
                minimum: eeprom.unencryptedEeprom.Minimum,
                name: eeprom.metadataEeprom.NameAsString(),
                featureGroup: eeprom.metadataEeprom.GroupAsString(),
                units: eeprom.metadataEeprom.UnitsAsString(),
                source: eeprom.metadataEeprom.SourceAsString(),
                sourceType: eeprom.metadataEeprom.SourceType.ToDomain(),
                isMultiplexor: eeprom.metadataEeprom.IsMultiplexorAsBool(),
                isEncrypted: eeprom.metadataEeprom.IsEncryptedAsBool(),
                isIdExtended: eeprom.metadataEeprom.IsIdExtendedAsBool()
                    );
        }

        public static byte[] ToByteArray(this IUnencryptedCanSignal domain)
        {
            return domain.ToEeprom().StructureToByteArray();
        }

        public static UnencryptedSignalEeprom ToEeprom(this IUnencryptedCanSignal domain)
        {
            var rnd = new Random();
            var padding0 = new byte[ConversionHelperFunctions.GetMarshalArrayLength<UnencryptedSignalEeprom>(nameof(UnencryptedSignalEeprom.Padding0))];
            rnd.NextBytes(padding0);
            var padding1 = new byte[ConversionHelperFunctions.GetMarshalArrayLength<UnencryptedSignalEeprom>(nameof(UnencryptedSignalEeprom.Padding1))];
            rnd.NextBytes(padding1);
            var flags = domain.Flags.ToEeprom();
            var id = domain.IsIdExtended? domain.ID | unchecked((int)0x8000_0000) : domain.ID;
            // Null becomes 0, so a non-multiplexed signal stores 0 here and reads back as null.
            var muxValue = domain.MultiplexorValue ?? 0;
            // The unnamed argument is a three-byte zero array placed between the multiplexor value
            // and padding1.
            return new UnencryptedSignalEeprom(
                padding0: padding0,
                minimum: domain.Minimum,
                maximum: domain.Maximum,
                flags: flags,
                length: domain.Length,
                startBit: domain.StartBit,
                factor: domain.Factor,
                offset: domain.Offset,
                iD: id,
                dLC: domain.DLC,
                multiplexorType: (byte)domain.MultiplexorType,
                multiplexorValue: muxValue,
                new byte[3],
                padding1: padding1
                );
        }
    }
}
