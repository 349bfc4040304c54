/*
 * Holds the logger's bus and signal settings and keeps them in step with the shared domain model
 * through one mapper. Construction stores both settings objects and may push the signals into the
 * domain. It then always pushes the bus settings, so the domain matches them from the start.
 * Later, the update methods pull the bus values and the signal lists back the other way. The
 * vehicle database version is read straight from the mapper on every access.
 */
using GalaSoft.MvvmLight.Ioc;
using System.Collections.Generic;

namespace VBoxHdLite.Model.CAN
{
    /// <summary>
    /// Model that holds all CAN related settings
    /// </summary>
    public class CanSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CanSettings"/> class
        /// </summary>
        /// <param name="canBusSettings">The bus settings</param>
        /// <param name="canChannelSettings">The settings for the CAN channels</param>
        /// <param name="backingSettingsMapper">Mapper used to interact with the CAN settings in the other relevant projcets</param>
        [PreferredConstructor]
        public CanSettings(CanBusSettings canBusSettings, CanSignalsSettings canChannelSettings, ICanDomainToViewModelMapper backingSettingsMapper)
            : this(canBusSettings, canChannelSettings, backingSettingsMapper, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CanSettings"/> class
        /// </summary>
        /// <param name="canBusSettings">The bus settings</param>
        /// <param name="canChannelSettings">The settings for the CAN channels</param>
        /// <param name="backingSettingsMapper">Mapper used to interact with the CAN settings in the other relevant projcets</param>
        /// <param name="shouldLoadSignalsToDomain">Whether the channel settings are loaded into the shared domain model.</param>
        public CanSettings(CanBusSettings canBusSettings, CanSignalsSettings canChannelSettings, ICanDomainToViewModelMapper backingSettingsMapper, bool shouldLoadSignalsToDomain)
        {
            // These three assignments must come first because both pushes below read BusSettings,
            // ChannelSettings and the mapper; a null mapper or null bus settings object would
            // throw there.
            this.BusSettings = canBusSettings;
            this.ChannelSettings = canChannelSettings;
            this.BackingSettingsMapper = backingSettingsMapper;
            if (shouldLoadSignalsToDomain)
            {
                // This runs only when the flag is true; the constructor marked for the IoC
                // container passes false, so container-built instances never push signals while
                // they are being created.
                this.BackingSettingsMapper.LoadSignalsToDomainSharedModel(this.ChannelSettings);
            }

            // This runs on every construction, after any signal push, and overwrites the mapper's
            // acknowledgement, baud rate and termination values with the ones passed in.
            this.LoadCanBusSettingsToSharedDomainModel();
        }

        /// <summary>
        /// Gets the object that will hold all backing store setting mapped to their representations in the CanDomain
        /// </summary>
        private ICanDomainToViewModelMapper BackingSettingsMapper { get; set; }

        /// <summary>
        /// Updates the Lite CAN bus settings from the shared domain model
        /// </summary>
        public void UpdateLiteCanBusSettings()
        {
            // This is the pull direction, the reverse of LoadCanBusSettingsToSharedDomainModel; in
            // both directions Termination pairs with NotifyOfTermination and Acknowledgement pairs
            // with SendAcknowledgement.
            this.BusSettings.Acknowledgement = this.BackingSettingsMapper.SendAcknowledgement;
            this.BusSettings.BaudRate = this.BackingSettingsMapper.BaudRate;
            this.BusSettings.Termination = this.BackingSettingsMapper.NotifyOfTermination;
        }

        /// <summary>
        ///  Sends the alterations to the user chosen CAN bus settings on Lite to the shared domain model via the <see cref="ICanDomainToViewModelMapper"/>
        /// </summary>
        private void LoadCanBusSettingsToSharedDomainModel()
        {
            this.BackingSettingsMapper.SendAcknowledgement = this.BusSettings.Acknowledgement;
            this.BackingSettingsMapper.BaudRate = this.BusSettings.BaudRate;
            this.BackingSettingsMapper.NotifyOfTermination = this.BusSettings.Termination;
        }

        /// <summary>
        /// Gets the CAN bus settings
        /// </summary>
        public CanBusSettings BusSettings { get; set; }

        /// <summary>
        /// Gets the CAN channel settings
        /// </summary>
        public CanSignalsSettings ChannelSettings { get; set; }

        /// <summary>
        /// Sets all of the signals that <see cref="VBoxHdLite"/> knows about through it's mapping to CanDomain
        /// </summary>
        public void UpdateLiteCanSignals()
        {
            (List<ICanSignal> multiplexors, List<ICanSignal> signals) canSignals = this.BackingSettingsMapper.GetCanSignals();
            // A single GetCanSignals call returns one tuple, and its multiplexors and ordinary
            // signals are handed to the channel settings as two separate lists.
            this.ChannelSettings.SetMultiplexors(canSignals.multiplexors);
            this.ChannelSettings.SetChannels(canSignals.signals);
        }

        /// <summary>
        /// Gets the vehicle database version of the currently loaded signals
        /// </summary>
        public string VehicleDatabaseVersion => this.BackingSettingsMapper.VehicleDatabaseVersion;
    }
}
