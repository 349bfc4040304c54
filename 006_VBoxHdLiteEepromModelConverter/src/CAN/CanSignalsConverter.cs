/*
 * Decodes a flat stream of 56-byte signal records into domain signals, and encodes domain signals
 * back into fixed-size multiplexor and signal regions with matching metadata arrays. The first
 * byte of each record selects its layout: 255 means unencrypted and any other value means
 * encrypted. A 255 followed by 55 zeros marks an empty slot. On write, null signals become empty
 * slots, and the byte and metadata arrays are padded or truncated so each region always has the
 * same shape.
 */
using System.Collections.Generic;
using System.Linq;
using Melmevo.Core;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.CAN;
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.DataAccess.Model.CAN;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.EepromModelConverter.CAN
{
    internal static class CanSignalsConverter
    {
        public static CanSignalsSettings ToDomain(this (byte[] signalBytes, SignalMetadataEeprom[] signalMetadatas) eeproms)
        {
            const int sizeOfSignal = 56; //bytes
            var unencryptedSignals = new List<IUnencryptedCanSignal>();
            var encryptedSignals = new List<IEncryptedCanSignal>();

            // The loop variable counts records, not bytes, and trailing bytes that do not fill a
            // whole record are ignored; 570 bytes give records 0 to 9. It also indexes
            // signalMetadatas, so that array needs at least as many entries as there are records.
            for (int offset = 0; offset < eeproms.signalBytes.Length / sizeOfSignal; offset++)
            {
                var eepromSignal = new byte[sizeOfSignal];
                System.Array.Copy(eeproms.signalBytes, offset * sizeOfSignal, eepromSignal, 0, sizeOfSignal);

                if (eepromSignal[0] == 255)
                {
                    // The empty-slot pattern written by ByteArrayFromSignal is skipped, so empty
                    // slots yield no domain signal, while their metadata entry is still consumed
                    // by index.
                    if (!eepromSignal.Skip(1).All(b => b == 0))
                    {
                        unencryptedSignals.Add(((IUnencryptedSignalEeprom)(UnencryptedSignalEeprom)StructureFunctions.Create(eepromSignal, typeof(UnencryptedSignalEeprom)), eeproms.signalMetadatas[offset]).ToDomain());
                    }
                }
                else
                {
                    encryptedSignals.Add(((IEncryptedSignalEeprom)(EncryptedSignalEeprom)StructureFunctions.Create(eepromSignal, typeof(EncryptedSignalEeprom)), eeproms.signalMetadatas[offset]).ToDomain());
                }
            }
            // Signals are grouped by the metadata multiplexor flag, not by the region they came
            // from, and encrypted signals come before unencrypted ones within each group, so the
            // original record order is not kept.
            var sigs = new List<ICanSignal>().Concat(encryptedSignals.Where(sig => sig.IsMultiplexor))
                .Concat(unencryptedSignals.Where(sig => sig.IsMultiplexor)).ToArray();
            var chans = new List<ICanSignal>().Concat(encryptedSignals.Where(sig => !sig.IsMultiplexor))
                .Concat(unencryptedSignals.Where(sig => !sig.IsMultiplexor)).ToArray();
            return new CanSignalsSettings(sigs, chans);

        }

        internal static (byte[] muxBytes, byte[] signalBytes, SignalMetadataEeprom[] signalMetadataEeproms) ToByteArrayWithMetadata(this CanSignalsSettings signalsSettings)
        {
            var eepromMuxes = CreateEepromSignalsFromDomainSignals(signalsSettings.Multiplexors);
            var eepromChannels = CreateEepromSignalsFromDomainSignals(signalsSettings.Channels);

            // Multiplexor metadata is fixed at two entries and channel metadata at eight, with
            // placeholders as padding, so the combined metadata array always has ten entries,
            // multiplexors first.
            var muxBytesMetadata = (
                eepromMuxes.SelectMany(x => x.canBytes).ToArrayAndPadOrTruncate(ConversionHelperFunctions.GetMarshalArrayLength<CanEeprom>(nameof(CanEeprom.Multiplexors)), (byte)0),
                eepromMuxes.Select(x => x.metadata).ToArrayAndPadOrTruncate(2, SignalMetadataEeprom.GetSignalPlaceholder()));

            var signalBytesMetadata = (
                eepromChannels.SelectMany(x => x.canBytes).ToArrayAndPadOrTruncate(ConversionHelperFunctions.GetMarshalArrayLength<CanEeprom>(nameof(CanEeprom.Signals)), (byte)0),
                eepromChannels.Select(x=>x.metadata).ToArrayAndPadOrTruncate(8, SignalMetadataEeprom.GetSignalPlaceholder()));

            return (
                muxBytesMetadata.Item1, signalBytesMetadata.Item1, 
                muxBytesMetadata.Item2.Concat(signalBytesMetadata.Item2).ToArray()
                );
        }

        private static List<(byte[] canBytes, SignalMetadataEeprom metadata)> CreateEepromSignalsFromDomainSignals(ICanSignal[] signals)
        {
           return signals.Select(x => (ByteArrayFromSignal(x))).ToList();
        }
        internal static (byte[] canBytes, SignalMetadataEeprom metadata) ByteArrayFromSignal(ICanSignal signal)
        {
            if (signal != null)
            {
                return signal.ToByteArrayPlusMetadata();
            }

            // An empty slot is 56 bytes, a 255 followed by 55 zeros, which is the same pattern the
            // decoder skips.
            var bytes = new byte[] { 255 }.Concat(Enumerable.Repeat((byte)0, 55).ToList()).ToArray();

            return (bytes, SignalMetadataEeprom.GetSignalPlaceholder());
        }
    }
}
