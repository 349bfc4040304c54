/*
 * Runs update checks for the circuit database and for the application itself whenever a
 * UserInitiatedChangeMessage arrives, whose value says whether the user asked for the check.
 * Initialize must run first, because it registers the service with the messenger. Each check
 * reloads settings, may prompt if the last automatic check was left unfinished or failed, queries
 * both products, shows updater windows, and writes back the automatic-check flag. A status string
 * ("Checking", "Offered", "Errored", "None") is stored in the settings model and saved on every
 * change, so a run that never finished can be detected on the next start.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core.Updater;
using Melmevo.Utilities;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Implementations.Services
{
    class AutoUpdateService : ServiceBase, IAutoUpdateService, IInitializeService, IRecipient<UserInitiatedChangeMessage>
    {
        IGeneralSettingsModel generalSettingsModel;
        IFileService fileService;
        private Window owningWindow;

        public AutoUpdateService(IGeneralSettingsModel iGeneralSettingsModel, IFileService iFileService)
        {
            generalSettingsModel = iGeneralSettingsModel;
            fileService = iFileService;
        }

        public void Initialize()
        {
            this.Messenger.RegisterAll(this);
            SetOwner();
        }

        private void SetOwner()
        {
            // In test mode the owner is null, so the dialogs opened here have no owner window.
            owningWindow = IServiceHelper.GetService<IGeneralSettingsModel>().IsInTestMode ? null : Application.Current.MainWindow;
        }

        /// <summary>
        /// The whole body is wrapped in a catch because an exception escaping an async void method
        /// cannot be observed by the sender; it is logged instead.
        /// </summary>
        public async void Receive(UserInitiatedChangeMessage message)
        {
            try
            {
                await HandleCheckForUpdatesMessage(message.Value);
            }
            catch (Exception exc)
            {
                RLLogger.GetLogger().LogException(exc, false);
            }
        }

        private async Task HandleCheckForUpdatesMessage(bool userInitiated)
        {
            try
            {
                // Settings are reloaded from file so the automatic-check flag and the saved status
                // reflect what is on disk. The owner is resolved again because the main window may
                // not have existed when Initialize ran.
                fileService.LoadGeneralSettings();
                SetOwner();
                bool shouldCheck = generalSettingsModel.CheckForUpdatesAutomatically || userInitiated;
                RLLogger.GetLogger().LogShortMessage($"Checking for updates: {(shouldCheck ? "Yes" : "No")}");
                // Returns when the check was not requested by the user and automatic checking is
                // off.
                if (!userInitiated && !shouldCheck)
                    return;
                // Any answer other than Yes, including Cancel, ends the run without touching the
                // saved status.
                if (CheckInternetConnectionIfFailureOrException(userInitiated) != MessageBoxResult.Yes)
                    return;

                // Saved before the awaits below, so if the run stops here, the next automatic
                // check finds "Checking" and asks the user what to do.
                SetStatus("Checking");
                List<(CheckForUpdates.Product, CheckForUpdates.Result)> results = new List<(CheckForUpdates.Product, CheckForUpdates.Result)>();
                // shouldCheck is true at this point, so both lookups run; the database is queried
                // before the application.
                var circuitDatabaseResult = await GetCircuitDatabaseUpdateResult(shouldCheck);
                // Only results that have something to offer are kept. An errored result is still
                // counted in hasError below.
                if (circuitDatabaseResult != null && !circuitDatabaseResult.HasError && !circuitDatabaseResult.NothingToDo)
                    results.Add((CheckForUpdates.Product.CircuitDatabase, circuitDatabaseResult));
                var circuitToolsResult = await GetCircuitToolsUpdateResult(shouldCheck);
                if (circuitToolsResult != null && !circuitToolsResult.HasError && !circuitToolsResult.NothingToDo)
                    results.Add((CheckForUpdates.Product.CircuitTools, circuitToolsResult));
                bool hasError = (circuitDatabaseResult?.HasError ?? false) || (circuitToolsResult?.HasError ?? false);

                foreach (var result in results)
                {
                    var (product, r) = result;
                    if (product == CheckForUpdates.Product.CircuitDatabase)
                    {
                        // The callback receives shouldCheck by reference and may change it before
                        // the application result is handled.
                        UpdaterWindow.CheckCircuitDatabaseCallback(r, owningWindow, ref shouldCheck);
                    }
                    else if (product == CheckForUpdates.Product.CircuitTools)
                    {
                        shouldCheck = ConfigureAndShowCircuitToolsUpdaterWindow(r, shouldCheck);
                    }
                }
                
                // With nothing to offer, a summary window reports up-to-date or failed. It is
                // shown only for user-initiated checks, but its flag is read back either way.
                if (results.Count == 0) 
                {
                    if (!shouldCheck)
                        SetStatus("None");

                    var updaterWindow = new UpdaterWindow(circuitToolsResult, Application.Current.MainWindow)
                    {
                        UpToDate = !hasError,
                        CheckForUpdatesAutomatically = shouldCheck,
                        UpdatesPreChecked = true
                    };
                    if (userInitiated)
                        updaterWindow.ShowDialog();
                    shouldCheck = updaterWindow.CheckForUpdatesAutomatically;
                }
                // The flag is assigned before SetStatus, whose save writes it to disk along with
                // the final status.
                generalSettingsModel.CheckForUpdatesAutomatically = shouldCheck;
                SetStatus(hasError ? "Errored" : "None");
            }
            catch (Exception exc)
            {
                RLLogger.GetLogger().LogException(exc, false);
            }
        }

        private async Task<CheckForUpdates.Result> GetCircuitDatabaseUpdateResult(bool shouldCheck)
        {
            if (!shouldCheck)
                return null;
            var circuitUpdater = CheckForUpdates.CircuitDatabase();
            return await circuitUpdater;
        }

        private async Task<CheckForUpdates.Result> GetCircuitToolsUpdateResult(bool shouldCheck)
        {
            if (!shouldCheck)
                return null;
            var circuitToolsUpdater = new CheckForUpdates(CheckForUpdates.Product.CircuitTools, Assembly.GetEntryAssembly(), Resources.Application_Title);
            return await circuitToolsUpdater.GetAsync();
        }
        
        /// <summary>
        /// Results that errored or have nothing to do return the incoming flag unchanged. Past that
        /// guard, UpToDate evaluates to false.
        /// </summary>
        private bool ConfigureAndShowCircuitToolsUpdaterWindow(CheckForUpdates.Result result, bool shouldCheck)
        {
            if (result.HasError || result.NothingToDo)
                return shouldCheck;
            var updaterWindow = new UpdaterWindow(result.AppAndPlugins, result.Settings, result.HelpPages)
            {
                UpToDate = shouldCheck && (result.HasError || result.NothingToDo),
                AutomaticShutDown = true,
                DisplayCurrentVersionRevision = true,
                DontShutDownAfterInstall = false,
                Owner = owningWindow,
                UpdatesPreChecked = true,
                CheckForUpdatesAutomatically = shouldCheck
            };
            // "Offered" is saved before the modal window blocks, so it is on disk while the user
            // decides.
            SetStatus("Offered");
            updaterWindow.ShowDialog();
            // The user's choice in the window becomes the new automatic-check setting.
            shouldCheck = updaterWindow.CheckForUpdatesAutomatically;
            return shouldCheck;
        }

        /// <summary>
        /// User-initiated checks always return Yes. For automatic checks, a prompt appears only
        /// when the saved status shows an unfinished ("Checking") or failed ("Errored") earlier
        /// run, with No as the default button. No turns automatic checks off and resets the status;
        /// Cancel leaves the status as it was, so the prompt appears again next time.
        /// </summary>
        private MessageBoxResult CheckInternetConnectionIfFailureOrException(bool userInitiated)
        {
            if (!userInitiated)
            {
                // Give it a second chance to show it's parent
                SetOwner();
                // Check whether there has been a failure or an exception and what the user would like to do.
                if (StatusIs("Checking")  || StatusIs("Errored"))
                {
                    MessageBoxResult answer = MessageBox.Show(this.owningWindow,
                        Properties.Resources.AutoupdateFailure,
                        Properties.Resources.AutoupdateFailure_Title,
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);

                    if (answer == MessageBoxResult.No)
                    {
                        generalSettingsModel.CheckForUpdatesAutomatically = false;
                        SetStatus("None");
                    }
                    return answer;
                }
            }
            return MessageBoxResult.Yes;
        }

        /// <summary>
        /// Every status change is written through the file service straight away.
        /// </summary>
        private void SetStatus(string newStatus)
        {
            generalSettingsModel.AutoUpdateStatus = newStatus;
            fileService.SaveSettings();
        }

        private bool StatusIs(string statusValue)
        {
            // Uses an ordinal, case-sensitive comparison, so a null status matches none of the
            // status strings.
            return string.Equals(generalSettingsModel.AutoUpdateStatus, statusValue);
        }
    }
}
