/*
 * Runs an update check when a UserInitiatedMessage arrives; the message's Value is true for a
 * check the user asked for and false for an automatic one. Progress is kept as a status string in
 * the general settings and saved after each change, so an automatic start that finds "Checking" or
 * "Errored" from an earlier run asks the user before trying again. The updater window's auto-check
 * checkbox is copied back into the settings once the dialog closes.
 */
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core.Updater;
using Melmevo.Utilities;
using System;
using System.Reflection;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services
{
    internal class AutoUpdateService : ServiceBase, IAutoUpdateService, IInitializeService, IRecipient<UserInitiatedMessage>
    {
        private IGeneralSettingsModel iGeneralSettingsModel;
        private IFileService iFileService;

        public AutoUpdateService(IGeneralSettingsModel iGeneralSettingsModel, IFileService iFileService)
        {
            this.iGeneralSettingsModel = iGeneralSettingsModel;
            this.iFileService = iFileService;
        }

        public void Initialize()
        {
            // Registers this instance for the IRecipient messages it implements, so Receive does
            // not run until Initialize has been called.
            Messenger.RegisterAll(this);
        }

        /// <summary>
        /// The async void handler cannot report failures to the sender, so every exception is
        /// caught and logged at the bottom.
        /// </summary>
        public async void Receive(UserInitiatedMessage message)
        {
            try
            {
                this.iFileService.LoadGeneralSettings();
                // A user request always checks. An automatic one checks only when the setting is
                // on: setting off and Value false leaves check false and returns below.
                bool check = this.iGeneralSettingsModel.CheckForUpdatesAutomatically || message.Value;
                string logMesage = "Checking for updates: " + (check ? "Yes" : "No");
                RLLogger.GetLogger().LogShortMessage(logMesage);
                if (!message.Value && !check)
                {
                    return;
                }

                if (!message.Value)
                {
                    // The earlier-failure prompt applies only to automatic runs. Yes continues, No
                    // turns automatic checking off and clears the status, and Cancel returns with
                    // the status left as it is.
                    if (this.CheckStatus("Checking") || this.CheckStatus("Errored"))
                    {
                        MessageBoxResult answer = MessageBox.Show(Application.Current.MainWindow, Resources.AutoupdateFailure, Resources.AutoupdateFailure_Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
                        if (answer == MessageBoxResult.No)
                        {
                            this.iGeneralSettingsModel.CheckForUpdatesAutomatically = false;
                            this.UpdateStatus("None");
                        }

                        if (answer != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                }

                // Saved before the await, so the status stays "Checking" if the check never
                // completes.
                this.UpdateStatus("Checking");

                Melmevo.Core.Updater.CheckForUpdates.Result result = await
                    new Melmevo.Core.Updater.CheckForUpdates(Melmevo.Core.Updater.CheckForUpdates.Product.CircuitTools,
                    Assembly.GetEntryAssembly(), Resources.Application_Title).GetAsync();

                if (result.HasError || result.NothingToDo)
                {
                    // Automatic runs stay silent when there is an error or nothing to install; a
                    // user run shows the window as up to date or failed.
                    if (!message.Value)
                    {
                        this.UpdateStatus("None");
                        return;
                    }

                    Melmevo.WPF.Controls.UpdaterWindow noActionResult = new Melmevo.WPF.Controls.UpdaterWindow(result, Application.Current.MainWindow)
                    {
                        UpToDate = !result.HasError,
                        CheckForUpdatesAutomatically = this.iGeneralSettingsModel.CheckForUpdatesAutomatically,
                        UpdatesPreChecked = true
                };
                    // An error is recorded as "Errored" here so that the final status update keeps
                    // it.
                    this.UpdateStatus(result.HasError? "Errored" : "UpToDate");
                    noActionResult.ShowDialog();
                    this.iGeneralSettingsModel.CheckForUpdatesAutomatically = noActionResult.CheckForUpdatesAutomatically;
                }
                else
                {
                    // UpToDate evaluates to false here, because this branch is reached only when
                    // HasError and NothingToDo are both false.
                    Melmevo.WPF.Controls.UpdaterWindow view = new Melmevo.WPF.Controls.UpdaterWindow(result.AppAndPlugins, result.Settings, result.HelpPages, null)
                    {
                        UpToDate = (message.Value && (result.HasError || result.NothingToDo)),
                        AutomaticShutDown = true,
                        DisplayCurrentVersionRevision = true,
                        DontShutDownAfterInstall = false,
                        Owner = Application.Current.MainWindow,
                        UpdatesPreChecked = true,
                        CheckForUpdatesAutomatically = this.iGeneralSettingsModel.CheckForUpdatesAutomatically
                    };
                    this.UpdateStatus("Offered");
                    view.ShowDialog();
                    this.iGeneralSettingsModel.CheckForUpdatesAutomatically = view.CheckForUpdatesAutomatically;
                }

                // UpdateStatus also calls SaveSettings after the checkbox value has been copied
                // back. Example: a user check that failed leaves "Errored", so the next automatic
                // start prompts.
                this.UpdateStatus(this.CheckStatus("Errored") ? "Errored" : "None");
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Every status change is saved straight away through the file service.
        /// </summary>
        private void UpdateStatus(string newStatus)
        {
            this.iGeneralSettingsModel.AutoUpdateStatus = newStatus;
            this.iFileService.SaveSettings();
        }

        /// <summary>
        /// Plain ordinal comparison; a null status matches no value.
        /// </summary>
        private bool CheckStatus(string statusValue)
        {
            return string.Equals(this.iGeneralSettingsModel.AutoUpdateStatus, statusValue);
        }
    }
}
