/*
 * The transfer panel of File > Transfer files: shows the scanned source, the destination (with
 * Browse), today's and the session folder, the move option and the progress held on
 * IFileTransferViewModel, and drives IFileTransferService (transfer, abort). A destination that
 * overlaps the source is refused, a session folder that is not empty is confirmed first, and when
 * a transfer ends its summary and any files that failed are shown.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Views
{
    public partial class FileTransferView : Window
    {
        private readonly IFileTransferViewModel viewModel = IServiceHelper.GetService<IFileTransferViewModel>();
        private readonly IFileTransferService transferService = IServiceHelper.GetService<IFileTransferService>();
        private bool transferStarted;

        public FileTransferView()
        {
            InitializeComponent();
            viewModel.WindowTitle = Properties.Resources.FileTransferViewTitle;
            DataContext = viewModel;
            if (viewModel is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e) => transferService.BrowseForDestination();

        private void OnTransferClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(viewModel.DestinationFolderPath))
            {
                return;
            }

            var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(viewModel.SourceFolderPath)) + Path.DirectorySeparatorChar;
            var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(viewModel.DestinationFolderPath)) + Path.DirectorySeparatorChar;
            if (source.StartsWith(destination, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(source, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, Properties.Resources.FileTransferDestinationOverlapsSource, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var sessionFolder = Path.Combine(viewModel.DestinationFolderPath, viewModel.TodaysFolderName, viewModel.SessionFolderName);
            if (Directory.Exists(sessionFolder) && Directory.EnumerateFileSystemEntries(sessionFolder).Any()
                && MessageBox.Show(this, string.Format(Properties.Resources.FileTransferSessionFolderNotEmpty, sessionFolder), Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            SummaryTextBlock.Text = string.Empty;
            FailuresListBox.Visibility = Visibility.Collapsed;
            transferStarted = true;
            transferService.TransferFiles(viewModel.RemoveSourceFilesAfterTransfer);
        }

        private void OnAbortClick(object sender, RoutedEventArgs e) => transferService.AbortTransfer();

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The transfer runs in the background; when it ends, the summary and the failures are shown.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IFileTransferViewModel.IsTransferring) || viewModel.IsTransferring || !transferStarted)
            {
                return;
            }

            transferStarted = false;
            Dispatcher.Invoke(() =>
            {
                var failures = viewModel.FileTransferFailures.ToList();
                SummaryTextBlock.Text = string.Format(Properties.Resources.FileTransferMoveSummary, (int)viewModel.ProgressValue - failures.Count, (int)viewModel.ProgressMaximum, viewModel.FullDestinationFolderPath)
                                        + (failures.Count > 0 ? Environment.NewLine + Properties.Resources.FileTransferError : string.Empty);
                FailuresListBox.ItemsSource = failures;
                FailuresListBox.Visibility = failures.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (viewModel.IsTransferring)
            {
                transferService.AbortTransfer();
            }

            if (viewModel is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged -= OnViewModelPropertyChanged;
            }

            base.OnClosing(e);
        }
    }
}
