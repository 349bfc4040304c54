/*
 * Checks for application and circuit-database updates, either when a CheckForUpdatesMessage
 * arrives or when a caller invokes CheckForUpdatesAsync directly, after Initialize has registered
 * the service with the messenger. Each run reloads settings, refreshes the dialog owner and
 * decides whether to check. Before an automatic run it may ask for confirmation if the previous
 * run did not finish. It then takes either the legacy path or the MSI pipeline path, chosen by a
 * setting. Both paths return the possibly user-changed automatic-check flag and whether anything
 * was offered or installed. Progress is stored in the persisted AutoUpdateStatus string, so a run
 * that dies while the status is "Checking" can be detected on the next start.
 */
namespace CircuitToolsV3.Implementations.Services
{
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
	using Melmevo.AutoUpdate.Wpf;
	using Melmevo.Core.Updater;
	using Melmevo.Utilities;
	using Melmevo.WPF.Controls;
	using Melmevo.AutoUpdate.Domain;
	using Melmevo.AutoUpdate;
	using System.Threading;
	using CommunityToolkit.Mvvm.Messaging;

	internal class AutoUpdateService : ServiceBase, IAutoUpdateService, IInitializeService, IRecipient<UserInitiatedChangeMessage>
	{
		private readonly IGeneralSettingsModel generalSettings = null;
		private readonly IFileService fileService = null;
		private readonly IUpdatePipelineFactory updatePipelineFactory = null;
		private Window? owningWindow = null;

		public AutoUpdateService(IGeneralSettingsModel iGeneralSettingsModel,
		                         IFileService iFileService,
		                         IUpdatePipelineFactory iUpdatePipelineFactory)
		{
			this.generalSettings = iGeneralSettingsModel;
			this.fileService = iFileService;
			this.updatePipelineFactory = iUpdatePipelineFactory;
		}

		public void Initialize()
		{
			// Registers every IRecipient interface on this object; until Initialize runs,
			// CheckForUpdatesMessage is never delivered here.
			this.Messenger.RegisterAll(this);
			this.UpdateOwningWindow();
		}

		private void UpdateOwningWindow()
		{
			// In test mode dialogs get no owner, so they do not depend on a main window existing.
			this.owningWindow = IServiceHelper.GetService<IGeneralSettingsModel>().IsInTestMode ? null : Application.Current.MainWindow;
		}

		/// <summary>
		/// message.Value is the userInitiated flag; because this is async void, the catch is the
		/// last point where an error can be observed.
		/// </summary>
		public async void Receive(UserInitiatedChangeMessage message)
		{
			try
			{
				await this.CheckForUpdatesAsync(message.Value);
			}
			catch (Exception ex)
			{
				RLLogger.GetLogger().LogException(ex, false);
			}
		}

		public async Task<bool> CheckForUpdatesAsync(bool userInitiated)
		{
			try
			{
				// Reloads from file so the automatic-check flag and status read below match what
				// was last saved.
				this.fileService.LoadGeneralSettings();
				this.UpdateOwningWindow();

				var shouldCheck = this.generalSettings.CheckForUpdatesAutomatically || userInitiated;
				var checkingMessage = "Checking for updates: " + (shouldCheck ? "Yes" : "No");
				RLLogger.GetLogger().LogShortMessage(checkingMessage);
				// shouldCheck is always true when userInitiated is true, so this returns only for
				// an automatic run with automatic checking switched off.
				if (!userInitiated && !shouldCheck) return false;
				// Only Yes continues; No and Cancel end the run with nothing installed.
				if (this.ConfirmAfterFailure(userInitiated) != MessageBoxResult.Yes) return false;

				// Saved before any network work, so if the process ends mid-check the status stays
				// "Checking" and the next automatic run shows the failure warning.
				this.SetStatus("Checking");

				bool installed;

				if (this.generalSettings.UseLegacyAutoUpdate)
				{
					(shouldCheck, installed) = await this.CheckForUpdatesLegacyAsync(shouldCheck, userInitiated);
				}
				else
				{
					(shouldCheck, installed) = await this.CheckForUpdatesMsiAsync(shouldCheck, userInitiated);
				}

				if (!this.StatusIs("Errored")) this.SetStatus("None");
				this.generalSettings.CheckForUpdatesAutomatically = shouldCheck;
				this.fileService.SaveSettings();
				return installed;
			}
			catch (Exception ex)
			{
				// Any failure returns false and leaves the status as last set, often "Checking" or
				// "Errored", which triggers the warning on the next automatic run.
				RLLogger.GetLogger().LogException(ex, false);
				return false;
			}
		}

		// Legacy path: the circuit database and the application are checked one after the other,
		// then each result with something to install is offered in turn.
		private async Task<(bool, bool)> CheckForUpdatesLegacyAsync(bool shouldCheck, bool userInitiated)
		{
			// Holds only results that have something to install; errors and empty results are
			// dropped here.
			var checks = new List<(CheckForUpdates.Product, CheckForUpdates.Result)>();

			var databaseResult = await this.CheckCircuitDatabaseAsync(shouldCheck);
			if (databaseResult is not null && !databaseResult.HasError && !databaseResult.NothingToDo)
			{
				checks.Add((CheckForUpdates.Product.CircuitDatabase, databaseResult));
			}

			var applicationResult = await this.CheckApplicationAsync(shouldCheck);
			if (applicationResult is not null && !applicationResult.HasError && !applicationResult.NothingToDo)
			{
				checks.Add((CheckForUpdates.Product.CircuitToolsV3, applicationResult));
			}
			var hasError = (databaseResult?.HasError ?? false) || (applicationResult?.HasError ?? false);

			foreach (var (product, result) in checks)
			{
				if (product == CheckForUpdates.Product.CircuitDatabase)
				{
					// The circuit database dialog can change the automatic-check flag through the
					// ref argument.
					UpdaterWindow.CheckCircuitDatabaseCallback(result, this.owningWindow, ref shouldCheck);
				}
				else if (product == CheckForUpdates.Product.CircuitToolsV3)
				{
					shouldCheck = this.OfferUpdate(result, shouldCheck);
				}
			}

			// Nothing to offer: an up-to-date window, or after an error a failure window, is built
			// either way, but it is shown only on request, so an automatic run reads back the flag
			// it set and it stays unchanged.
			if (checks.Count == 0)
			{
				if (!shouldCheck) this.SetStatus("None");
				var updateWindow = new UpdaterWindow(applicationResult, Application.Current.MainWindow)
				{
					UpToDate = !hasError,
					CheckForUpdatesAutomatically = shouldCheck,
					UpdatesPreChecked = true
				};
				if (userInitiated)
				{
					updateWindow.ShowDialog();
				}
				shouldCheck = updateWindow.CheckForUpdatesAutomatically;
			}

			if (hasError) this.SetStatus("Errored");

			// The second value is true when at least one offer was shown, whether or not anything
			// was installed.
			return (shouldCheck, checks.Count > 0);
		}

		private async Task<CheckForUpdates.Result?> CheckCircuitDatabaseAsync(bool shouldCheck)
		{
			if (!shouldCheck) return null;
			return await CheckForUpdates.CircuitDatabase();
		}

		private async Task<CheckForUpdates.Result?> CheckApplicationAsync(bool shouldCheck)
		{
			if (!shouldCheck) return null;
			return await new CheckForUpdates(CheckForUpdates.Product.CircuitToolsV3,
			                                 Assembly.GetEntryAssembly()!,
			                                 Resources.Application_Title).GetAsync();
		}

		private bool OfferUpdate(CheckForUpdates.Result result, bool shouldCheck)
		{
			// Filtered results never reach here with an error or with nothing to do, so in this
			// flow this guard returns the flag unchanged.
			if (result.HasError || result.NothingToDo) return shouldCheck;

			var updateWindow = new UpdaterWindow(result.AppAndPlugins, result.Settings, result.HelpPages, null)
			{
				UpToDate = shouldCheck && (result.HasError || result.NothingToDo),
				AutomaticShutDown = true,
				DisplayCurrentVersionRevision = true,
				DontShutDownAfterInstall = false,
				Owner = this.owningWindow,
				UpdatesPreChecked = true,
				CheckForUpdatesAutomatically = shouldCheck,
			};
			this.SetStatus("Offered");
			_ = updateWindow.ShowDialog();
			shouldCheck = updateWindow.CheckForUpdatesAutomatically;
			return shouldCheck;
		}

		private MessageBoxResult ConfirmAfterFailure(bool userInitiated)
		{
			if (userInitiated) return MessageBoxResult.Yes;

			this.UpdateOwningWindow();
			// Warns only when the last run ended in "Checking" or "Errored"; for example, a crash
			// after status "Checking" prompts here before the next automatic check.
			if (!(this.StatusIs("Checking") || this.StatusIs("Errored"))) return MessageBoxResult.Yes;

			var result = MessageBox.Show(this.owningWindow,
			                             Resources.AutoupdateFailure,
			                             Resources.AutoupdateFailure_Title,
			                             MessageBoxButton.YesNoCancel,
			                             MessageBoxImage.Warning,
			                             MessageBoxResult.No);

			// No turns off automatic checking and clears the status. Cancel skips this run and
			// changes nothing, so the warning appears again next time.
			if (result == MessageBoxResult.No)
			{
				this.generalSettings.CheckForUpdatesAutomatically = false;
				this.SetStatus("None");
			}

			return result;
		}

		private void SetStatus(string newStatus)
		{
			// Skips writing the settings file when the status is unchanged.
			if (string.Equals(this.generalSettings.AutoUpdateStatus, newStatus)) return;
			this.generalSettings.AutoUpdateStatus = newStatus;
			this.fileService.SaveSettings();
		}

		private bool StatusIs(string statusValue) => string.Equals(this.generalSettings.AutoUpdateStatus, statusValue);

		// ── MSI autoupdater path ──────────────────

		private async Task<(bool, bool)> CheckForUpdatesMsiAsync(bool shouldCheck, bool userInitiated)
		{
			if (!shouldCheck) return (shouldCheck, false);

			var installAttempted = false;

			// The application is checked first, so an install that needs a restart can shut down
			// before the database is checked.
			var appResult = await this.CheckProductAsync(this.updatePipelineFactory.GetCircuitToolsDialogService(), "Ctv3");
			if (appResult.HadUpdates) installAttempted = true;

			// The settings are saved explicitly because the shutdown starts before the caller's
			// final steps. The shutdown is queued on the dispatcher rather than called directly,
			// so this method returns first.
			if (appResult.InstallOutcome?.AllSucceeded == true && appResult.InstallOutcome.RequiresRestart)
			{
				RLLogger.GetLogger().LogShortMessage("AutoUpdate (Ctv3): shutting down so MSI helper can install and relaunch");
				this.generalSettings.CheckForUpdatesAutomatically = shouldCheck;
				this.fileService.SaveSettings();
				Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
				return (shouldCheck, true);
			}

			var dataResult = await this.CheckProductAsync(this.updatePipelineFactory.GetCircuitDatabaseDialogService(), "CircuitDatabase");
			if (dataResult.HadUpdates) installAttempted = true;

			// Shown only when the user asked and neither product reported updates; a declined
			// offer still counts as attempted.
			if (userInitiated && !installAttempted)
			{
				UpToDateDialog.Show(this.owningWindow, Resources.AutoupdateUpToDate);
			}

			return (shouldCheck, installAttempted);
		}

		private async Task<UpdateCheckResult> CheckProductAsync(IUpdateDialogService dialogService, string productLabel)
		{
			try
			{
				this.SetStatus("Checking");

				var result = await dialogService.CheckAndPromptAsync(this.owningWindow, CancellationToken.None, false);

				if (!result.HadUpdates)
				{
					RLLogger.GetLogger().LogShortMessage($"AutoUpdate ({productLabel}): no updates available");
					return result;
				}

				var outcome = result.InstallOutcome;
				// A null outcome means updates were offered but not installed.
				if (outcome is null)
				{
					RLLogger.GetLogger().LogShortMessage($"AutoUpdate ({productLabel}): updates offered, user cancelled");
					this.SetStatus("None");
				}
				else if (outcome.AllSucceeded)
				{
					RLLogger.GetLogger().LogShortMessage($"AutoUpdate ({productLabel}): install completed (restart required = {outcome.RequiresRestart})");
					this.SetStatus("Offered");
				}
				else
				{
					LogInstallFailures(productLabel, outcome);
					// "Errored" makes the next automatic run show the failure warning.
					this.SetStatus("Errored");
				}

				return result;
			}
			catch (Exception ex)
			{
				RLLogger.GetLogger().LogException(ex, false);
				this.SetStatus("Errored");
				// A result with no updates lets the caller go on to the next product instead of
				// stopping.
				return new UpdateCheckResult(false, null);
			}
		}

		private static void LogInstallFailures(string productLabel, InstallOutcome outcome)
		{
			var logger = RLLogger.GetLogger();
			// Copies the failures into a list so they can be counted and then logged one by one;
			// an inner error is logged as an exception so its detail is kept.
			var failures = new List<HandlerOutcome>(outcome.Failures);
			logger.LogShortMessage($"AutoUpdate ({productLabel}): install failed ({outcome.Results.Count} handlers, {failures.Count} failures)");
			foreach (var f in failures)
			{
				var error = f.Error;
				logger.LogShortMessage($"AutoUpdate ({productLabel}): {f.Package.Id} failed: {error?.Message ?? "no detail reported"}");
				if (error?.Inner is { } inner) logger.LogException(inner, false);
			}
		}
	}
}
