/*
 * Converts CAN settings between the domain model and the EEPROM structure plus its metadata block.
 * Writing serializes bus settings and signals separately, then combines them into one CanEeprom
 * and a metadata object holding per-signal metadata and the vehicle database version. Reading
 * joins the multiplexor and signal byte regions back into one stream before decoding.
 */
using System.Linq;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.CAN;
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    internal static class CanConversion
    {
        internal static (CanEeprom canEeprom,CanMetadataEeprom canMetadataEeprom) ToEepromWithMetadata(this CanSettings domain)
        {
            // Both updates run before ChannelSettings and BusSettings are read, so the serialized
            // output reflects whatever they change.
            domain.UpdateLiteCanSignals();
            domain.UpdateLiteCanBusSettings();
            var eepromSignalsWithMetadata = domain.ChannelSettings.ToByteArrayWithMetadata();

            var bytesAndMetadata = (canEeprom: new CanEeprom
            {
                Bus = domain.BusSettings.ToEeprom(),
                Reserved = new byte[ConversionHelperFunctions.GetMarshalArrayLength<CanEeprom>(nameof(CanEeprom.Reserved))],
                Multiplexors = eepromSignalsWithMetadata.muxBytes,
                Signals = eepromSignalsWithMetadata.signalBytes
            }, canMetadataEeprom: new CanMetadataEeprom(eepromSignalsWithMetadata.signalMetadataEeproms, domain.VehicleDatabaseVersion));

            return bytesAndMetadata;
        }
        /// <summary>
        /// Multiplexor bytes go ahead of signal bytes, matching the metadata order built on write
        /// (mux entries first), so record i of the joined stream pairs with metadata entry i.
        /// </summary>
        internal static CanSettings ToDomain(this (CanEeprom canEeprom, CanMetadataEeprom canMetadataEeprom) eeproms, ICanDomainToViewModelMapper mapper)
        {
            return new CanSettings(
                eeproms.canEeprom.Bus.ToDomain(),
                (eeproms.canEeprom.Multiplexors.Concat(eeproms.canEeprom.Signals).ToArray(), eeproms.canMetadataEeprom.SignalMetadatas).ToDomain(),
                mapper,
                true
            );
        }
    }
}
