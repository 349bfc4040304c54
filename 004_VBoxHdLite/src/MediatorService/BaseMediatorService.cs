using GalaSoft.MvvmLight.Ioc;
using Microsoft.Practices.ServiceLocation;
using Melmevo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.Metadata;
using VBoxHdLite.EepromModelConverter;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.MediatorService
{
    /// <summary>
    /// Mediator Service to convert domain model to eeprom data structures and vice versa.
    /// </summary>
    public class BaseMediatorService : IMediatorService
    {
        #region Constructor

        /// <summary>
        /// Default constructor for mediator.
        /// This allows injection of all desired dependencies.
        /// </summary>
        /// <param name="dataAccessProvider">The data access provider, for reading/writing eeprom related stuff.</param>
        /// <param name="converter">The converter provider, used for converting eeprom data structures to domain model and vice versa.</param>
        /// <param name="canMapper">The CAN mapper</param>
        [PreferredConstructor]
        public BaseMediatorService(IDataAccessProviderWithCryptography dataAccessProvider, IDomainConverter converter, ICanDomainToViewModelMapper canMapper)
        {
            DataAccessProvider = dataAccessProvider;
            Converter = converter;
            CanMapper = canMapper;
        }

        #endregion Constructor

        protected internal RootEeprom GenerateSettingsEEProm(SettingsModel settings)
        {
            var (settingsEeprom, softwareMetadataEeprom) = Converter.CreateEeproms(settings);
             
            return DataAccessProvider.CreateRootEeprom(settingsEeprom, softwareMetadataEeprom);
        }

        private MelmeVoConfigHeaderEeprom MelmeVoConfigHeaderEepromFromDomain(byte[] encryptedData, byte[] encryptionKey)
        {
            return new MelmeVoConfigHeaderEeprom
            {
                type = FileTypeEnum.RLConfig,
                payLoadLength = System.Convert.ToUInt32(encryptedData.Length),
                fileVerion = 1,
                payLoadVersion = new byte[] { 0, 0, 0, 0, 0, 1 },
                payLoadChecksum = (ushort)VideoVboxConfigCreator.Checksum.Calculate(new List<byte>(encryptedData), (uint)encryptedData.Length, 4129u, 0),
                keyPart = encryptionKey.Take(4).ToArray(),
                reserved = new byte[14]
            };
        }

        #region IDataAccessProvider

        /// <summary>
        /// Saves the settings model to byte array, ready for transmission
        /// </summary>
        /// <param name="settingsModel">The settings model.</param>
        /// <returns>Returns byte array representation of the settings model</returns>
        public byte[] SaveToByteArray(SettingsModel settingsModel)
        {
            var generateEeprom = GenerateSettingsEEProm(settingsModel);

            return generateEeprom.StructureToByteArray();

        }

        /// <summary>
        /// Loads settings model from byte array.
        /// </summary>
        /// <param name="binaryRepresentation">Byte array representing the settings model (e.g. retrieved from device)</param>
        /// <returns>Returns the settings model</returns>
        SettingsModel IMediatorService.LoadFromByteArray(byte[] binaryRepresentation)
        {
            var result = DataAccessProvider.LoadFromByteArrayAndDecode(binaryRepresentation);

            if (!result.HasValue)
            {
                return CreateNewDomainModel();
            }

            var (rootEeprom, settingsConfigurationStruct) = result.Value;

            return Converter.CreateDomain(settingsConfigurationStruct,
                rootEeprom.SoftwareMetadata, CanMapper);
        }

        #endregion IDataAccessProvider

        public virtual string VehicleDatabaseVersion => throw new NotImplementedException();

        public virtual Version StartFinishDatabaseVersion => throw new NotImplementedException();

        protected IDataAccessProviderWithCryptography DataAccessProvider { get; private set; }

        protected IDomainConverter Converter { get; private set; }

        protected ICanDomainToViewModelMapper CanMapper { get; private set; }

        /// <summary>
        /// Create a new domain model, mainly if we have nothing to present.
        /// </summary>
        /// <returns>Returns an empty settings model</returns>
        public SettingsModel CreateNewDomainModel()
        {
            var canMapper = ServiceLocator.Current.GetInstance<ICanDomainToViewModelMapper>();
            canMapper.ClearModel();

            return new SettingsModel(new OrientationSettings(), new LogModeSettings(), new Model.GNSS.GnssSettings(new Model.GNSS.GnssPreambleSettings()), new Model.CAN.CanSettings(new Model.CAN.CanBusSettings(), new CanSignalsSettings(), canMapper), new SerialSettings(), new Model.LapTiming.LapTimingSettingsModel());
        }
    }
}
