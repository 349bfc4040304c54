/*
 * Holds the state of the update dialog and drives it through checking, downloading and handing off
 * the install. The check and download commands call the update service with a
 * Progress<UpdateEvent> that feeds OnEvent, which turns each event into status text, message text
 * and a percentage. The plan from a check is kept for the download, and the bundle from the
 * download enables the install, which only records the request and asks the view to close. One
 * CancellationTokenSource exists only while a command runs, so Dismiss can cancel that command.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melmevo.AutoUpdate.Domain;
using Melmevo.AutoUpdate.Acquisition;

namespace Melmevo.AutoUpdate.Wpf
{
    public sealed partial class UpdaterViewModel : ObservableObject
    {
        private readonly IUpdateService _updateService;
        
        /// <summary>
        /// Set only by a CheckCompleted event and read by DownloadAsync; it stays null until a
        /// check has finished.
        /// </summary>
        private UpdatePlan? _plan;
        /// <summary>
        /// Created at the start of CheckAsync or DownloadAsync and disposed and cleared in its
        /// finally block; Dismiss cancels the running command through this field.
        /// </summary>
        private CancellationTokenSource? _cts;

        // --- Observable properties ---
        [ObservableProperty]
        private string _status = "Ready";

        [ObservableProperty]
        private string _message = string.Empty;

        [ObservableProperty]
        private double _progress;

        [ObservableProperty]
        private bool _progressIsKnown;

        /// <summary>
        /// Changing this flag re-queries all three command CanExecute methods and switches the
        /// dismiss button between Cancel and Close.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
        [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
        [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
        [NotifyPropertyChangedFor(nameof(DismissButtonText))]
        private bool _isBusy;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
        [NotifyPropertyChangedFor(nameof(CanShowDownload))]
        private bool _hasUpdates;

        /// <summary>
        /// Set once a download succeeds; a non-null bundle disables downloading and, until an
        /// outcome arrives, enables installing.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
        [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
        [NotifyPropertyChangedFor(nameof(CanShowDownload))]
        [NotifyPropertyChangedFor(nameof(CanShowInstall))]
        private DownloadedBundle? _bundle;

        /// <summary>
        /// Filled by the Completed event; once it is set, the install command and its button stay
        /// off.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
        [NotifyPropertyChangedFor(nameof(CanShowInstall))]
        private InstallOutcome? _outcome;

        [ObservableProperty]
        private bool _requiresRestart;

        /// <summary>
        /// Install only sets this and closes, so whoever handles RequestClose can tell that
        /// install, not dismiss, closed the dialog.
        /// </summary>
        public bool InstallRequested { get; private set; }

        // --- Visibility helpers ---
        public bool CanShowDownload => HasUpdates && Bundle == null;
        public bool CanShowInstall => Bundle != null && Outcome == null;

        public string DismissButtonText => IsBusy ? "Cancel" : "Close";

        public event EventHandler? RequestClose;

        public UpdaterViewModel(IUpdateService updateService)
        {
            _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        }

        /// <summary>Applies an update event to the view state.</summary>
        public void OnEvent(UpdateEvent e)
        {
            // Event types with no case here fall through the switch and change nothing.
            switch (e)
            {
                case UpdateEvent.CheckStarted:
                    Status = "Checking for updates…";
                    Message = string.Empty;
                    Progress = 0;
                    ProgressIsKnown = false;
                    break;

                case UpdateEvent.CheckCompleted cc:
                    _plan = cc.Plan;
                    HasUpdates = cc.Plan.HasUpdates;
                    Status = BuildCheckStatus(cc.Plan);
                    Message = BuildCheckMessage(cc.Plan);
                    break;

                case UpdateEvent.DownloadStarted ds:
                    Status = "Downloading";
                    Message = ds.Package.Id;
                    Progress = 0;
                    ProgressIsKnown = false;
                    break;

                case UpdateEvent.DownloadProgress dp:
                    // A missing or zero total can't give a percentage, so the bar goes
                    // indeterminate and only the byte count is shown; 100.0 forces floating-point
                    // division, so 512 of 2048 bytes gives 25.0.
                    if (dp.Total.HasValue && dp.Total.Value > 0)
                    {
                        ProgressIsKnown = true;
                        Progress = 100.0 * dp.Bytes / dp.Total.Value;
                        Message = $"{FormatBytes(dp.Bytes)} of {FormatBytes(dp.Total.Value)}";
                    }
                    else
                    {
                        ProgressIsKnown = false;
                        Message = FormatBytes(dp.Bytes);
                    }
                    break;

                case UpdateEvent.DownloadCompleted:
                case UpdateEvent.SignatureVerified:
                    // Don't reset status; keep showing prior state
                    break;

                case UpdateEvent.InstallStarted istart:
                    Status = "Installing";
                    Message = istart.Package.Id;
                    Progress = 0;
                    ProgressIsKnown = false;
                    break;

                case UpdateEvent.PackageInstalled:
                    // Progress continues; status stays "Installing"
                    break;

                case UpdateEvent.Failed fail:
                    Status = "Error";
                    Message = fail.Error.Message;
                    break;

                // Status becomes Done, Done with restart required, or Completed with errors,
                // chosen from AllSucceeded and then RequiresRestart.
                case UpdateEvent.Completed comp:
                    Outcome = comp.Outcome;
                    RequiresRestart = comp.Outcome.RequiresRestart;
                    Status = comp.Outcome.AllSucceeded
                        ? comp.Outcome.RequiresRestart ? "Done — restart required" : "Done"
                        : "Completed with errors";
                    break;
            }
        }

        [RelayCommand(CanExecute = nameof(CanCheck))]
        private async Task CheckAsync()
        {
            // Going busy first disables every command, so none can start twice, and turns the
            // dismiss button into Cancel.
            IsBusy = true;
            _cts = new CancellationTokenSource();
            try
            {
                // Progress<T> captures the UI synchronization context when it is created, so
                // OnEvent runs on the UI thread even if the service reports from another thread.
                var progress = new Progress<UpdateEvent>(OnEvent);
                // ConfigureAwait(true) resumes on the UI thread, so the catch and finally blocks
                // can set bound properties.
                await _updateService.CheckAsync(progress, _cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dismiss lands here and leaves Message as the last event set
                // it.
                Status = "Cancelled";
            }
            catch (Exception ex)
            {
                Status = "Error";
                Message = ex.Message;
            }
            finally
            {
                // Clearing the field means a later Dismiss finds null and does not cancel a
                // disposed source.
                _cts?.Dispose();
                _cts = null;
                IsBusy = false;
            }
        }

        private bool CanCheck() => !IsBusy;

        [RelayCommand(CanExecute = nameof(CanDownload))]
        private async Task DownloadAsync()
        {
            // Returns before setting IsBusy, so nothing changes unless a check has produced a plan
            // with updates.
            if (_plan == null || !_plan.HasUpdates) return;

            IsBusy = true;
            _cts = new CancellationTokenSource();
            try
            {
                var progress = new Progress<UpdateEvent>(OnEvent);
                var bundle = await _updateService.AcquireAsync(_plan, progress, _cts.Token).ConfigureAwait(true);
                // Setting Bundle disables download and enables install through its change
                // notifications.
                Bundle = bundle;
                Status = "Ready to install";
            }
            catch (OperationCanceledException)
            {
                Status = "Cancelled";
            }
            catch (Exception ex)
            {
                Status = "Error";
                Message = ex.Message;
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
                IsBusy = false;
            }
        }

        private bool CanDownload() => HasUpdates && Bundle == null && !IsBusy;

        [RelayCommand(CanExecute = nameof(CanInstall))]
        private void Install()
        {
            InstallRequested = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private bool CanInstall() => Bundle != null && Outcome == null && !IsBusy;

        [RelayCommand]
        private void Dismiss()
        {
            // Cancels a running check or download, if any, before closing; when idle _cts is null
            // and only the close request is raised.
            _cts?.Cancel();
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private static string BuildCheckStatus(UpdatePlan plan)
        {
            var productName = plan.Product.DisplayName;
            if (!plan.HasUpdates)
                return $"{productName} is up to date";

            // For example, three packages give "<product>: 3 updates available".
            var count = plan.ToInstall.Count;
            if (count == 1)
                return $"{productName}: update available";
            else
                return $"{productName}: {count} updates available";
        }

        private static string BuildCheckMessage(UpdatePlan plan)
        {
            if (!plan.HasUpdates)
                return string.Empty;

            // A single App package is shown only by its version; any other plan lists each package
            // as id and version, joined by commas.
            if (plan.ToInstall.Count == 1 && plan.ToInstall[0].Kind == PackageKind.App)
                return $"Version {plan.ToInstall[0].Version}";

            return string.Join(", ", plan.ToInstall.Select(p => $"{p.Id} {p.Version}"));
        }

        private static string FormatBytes(long bytes)
        {
            const double MB = 1024 * 1024;
            const double KB = 1024;

            // Sizes of at least one mebibyte show two decimals in MB, and smaller ones show whole
            // KB: 3145728 bytes gives "3.00 MB" and 2048 gives "2 KB".
            if (bytes >= MB)
                return $"{bytes / MB:F2} MB";
            else
                return $"{bytes / KB:F0} KB";
        }
    }
}
