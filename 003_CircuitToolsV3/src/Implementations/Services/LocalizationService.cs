/*
 * Serves resource strings for the current UI culture through an indexer and refreshes every
 * binding to it when the culture changes. A culture change arrives as a messenger message holding
 * an index into the culture list. The chosen culture is applied to the culture manager and thread
 * settings, and the manager's change event triggers the refresh. Initialize must run once before
 * messages are received.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;

using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Properties;

using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

using Infralution.Localization.Wpf;

namespace CircuitToolsV3.Implementations.Services
{
    public class LocalizationService : INotifyPropertyChanged, IInitializeService, IRecipient<UiCultureChangedMessage>
    {
        #region Variables

        private readonly ResourceManager resourceManager;

        #endregion

        #region Properties

        private static LocalizationService _instance;
        public static LocalizationService Instance => _instance ?? (_instance = new LocalizationService());

        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion

        #region Constructors

        private LocalizationService()
        {
            resourceManager = Resources.ResourceManager;

            // Subscribed in the constructor, so text still refreshes on culture changes made
            // elsewhere even if Initialize is never called.
            CultureManager.UICultureChanged += OnCultureChanged;
        }

        #endregion

        #region Methods

        public void Initialize()
        {
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        #endregion
        #region Indexers

        /// <summary>
        /// GetString returns null for an unknown key.
        /// </summary>
        public string this[string key] => resourceManager.GetString(key, CultureManager.UICulture);

        #endregion
        #region Event Handlers

        public void Receive(UiCultureChangedMessage message)
        {
            OnReceiveCultureChangedMessage(message);
        }

        private void OnReceiveCultureChangedMessage(UiCultureChangedMessage message)
        {
            // The enum value is used as an index, e.g. a value of 1 selects Cultures[1]; an index
            // outside the array throws.
            var targetCulture = new CultureInfo(IConstants.Cultures[(int)message.Value]);
            OnApplyCultureSetting(targetCulture);
        }

        #endregion

        #region Private methods

        private void OnApplyCultureSetting(CultureInfo targetCulture)
        {
            // Reselecting the current culture raises no event and causes no refresh.
            if (CultureManager.UICulture.Equals(targetCulture)) return;

            try
            {
                CultureManager.UICulture = targetCulture;
                // Formatting stays invariant, so numbers and dates read the same in every
                // language; only text follows the target culture.
                global::System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                global::System.Threading.Thread.CurrentThread.CurrentUICulture = targetCulture;
                CultureInfo.DefaultThreadCurrentUICulture = targetCulture;
            }
            catch (TargetInvocationException) { }
            catch (InvalidOperationException) { }
        }

        private void OnPropertyChanged()
        {
            // An empty property name tells WPF that all properties changed, which refreshes every
            // indexer binding at once.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private void OnCultureChanged(object? sender, EventArgs eventArgs)
        {
            OnPropertyChanged();
        }

        #endregion
    }
}
