// Replacement written for this project: the outside library cannot be had.
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Melmevo.Core;
using Melmevo.Utilities;
using VBoxHdLite.DataAccess.Metadata;

namespace VBoxHdLite.DataAccess
{
    public interface IDataAccessProviderWithCryptography : IDataAccessProvider
    {
        /// <summary>
        /// Builds the image: the settings encrypted under a fresh key part, a header over them, the metadata in the clear.
        /// </summary>
        RootEeprom CreateRootEeprom(SettingsConfigurationStruct settings, SoftwareMetadataEeprom softwareMetadata);

        /// <summary>
        /// Checks and decrypts an image; null when it is not valid or does not decrypt.
        /// </summary>
        (RootEeprom rootEeprom, SettingsConfigurationStruct settings)? LoadFromByteArrayAndDecode(byte[] bytes);
    }

    public class DataAccessProviderWithCryptography : DataAccessProvider, IDataAccessProviderWithCryptography
    {
        private const ushort KeyPartLength = 4;

        private readonly ICryptographyHandler _cryptographyHandler;
        private readonly IRLLogger _logger;

        public DataAccessProviderWithCryptography(IFileSystem fileSystem, ICryptographyHandler cryptographyHandler, IRLLogger logger)
            : base(fileSystem)
        {
            _cryptographyHandler = cryptographyHandler;
            _logger = logger;
        }

        public RootEeprom CreateRootEeprom(SettingsConfigurationStruct settings, SoftwareMetadataEeprom softwareMetadata)
        {
            var (keyPart, encryptedData) = _cryptographyHandler.EncryptData(KeyPartLength, settings.StructureToByteArray());
            if (encryptedData.Length > RootEeprom.PayloadSlotLength)
            {
                throw new InvalidOperationException($"The encrypted settings ({encryptedData.Length} bytes) do not fit the image.");
            }

            var header = new MelmeVoConfigHeaderEeprom
            {
                type = FileTypeEnum.RLConfig,
                payLoadLength = (uint)encryptedData.Length,
                fileVerion = 1,
                payLoadVersion = new byte[] { 0, 0, 0, 0, 0, 1 },
                payLoadChecksum = PayloadChecksum(encryptedData),
                keyPart = keyPart,
                reserved = new byte[14]
            };
            return new RootEeprom(header, encryptedData, softwareMetadata);
        }

        public (RootEeprom rootEeprom, SettingsConfigurationStruct settings)? LoadFromByteArrayAndDecode(byte[] bytes)
        {
            var root = LoadFromByteArray(bytes);
            if (!root.HasValue)
            {
                _logger.LogShortMessage("Settings image rejected: wrong size, type or checksum.");
                return null;
            }

            byte[] decrypted;
            try
            {
                decrypted = _cryptographyHandler.DecryptData(root.Value.Header.keyPart, root.Value.GetEncryptedPayload());
            }
            catch (CryptographicException ex)
            {
                _logger.LogException(ex);
                return null;
            }

            if (decrypted.Length != Marshal.SizeOf<SettingsConfigurationStruct>())
            {
                _logger.LogShortMessage("Settings image rejected: the payload does not decrypt to settings.");
                return null;
            }
            return (root.Value, (SettingsConfigurationStruct)StructureFunctions.Create(decrypted, typeof(SettingsConfigurationStruct)));
        }
    }
}
