/*
 * The main window. Its DataContext is IMainViewModel and the sessions pane's is ISessionsViewModel;
 * the graph, video and map panes take their own view models. Menu commands only send the messages
 * the services act on (open files, show or hide a pane, settings, reports, measure tool, update
 * check) or open the about window. Window geometry and the view state are sent when the window
 * closes, so the settings keep them.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Microsoft.Win32;

namespace CircuitToolsV3.Implementations.Views;

public partial class MainView : Window
{
    public MainView()
    {
        InitializeComponent();
        DataContext = IServiceHelper.GetService<IMainViewModel>();
        SessionsPane.DataContext = IServiceHelper.GetService<ISessionsViewModel>();
        ChannelsMenu.DataContext = IServiceHelper.GetService<IGraphViewModel>();
        OperationProgress.DataContext = IServiceHelper.GetService<IOperationProgressViewModel>();
        RestoreLayout(IServiceHelper.GetService<IGeneralSettingsModel>(), (IMainViewModel)DataContext);
        // The automatic update check runs once the window is first shown, so its dialogs have an owner.
        ContentRendered += (_, _) => IServiceHelper.Send(UserInitiatedChangeMessage.Create(false));

        // The saved lap order is applied to each session's laps, including sessions opened later.
        var sessionsViewModel = IServiceHelper.GetService<ISessionsViewModel>();
        ApplyLapSort(IServiceHelper.Send(SortDescriptionRequestMessage.Create()));
        sessionsViewModel.SessionViewModels.CollectionChanged += (_, _) => Dispatcher.InvokeAsync(() => ApplyLapSort(null));
    }

    /// <summary>
    /// Keeps the order the request was answered with (or the current one when none is given) and
    /// sorts every session's laps by it.
    /// </summary>
    private static void ApplyLapSort(SortDescriptionRequestMessage? request)
    {
        var sessionsViewModel = IServiceHelper.GetService<ISessionsViewModel>();
        if (request is { HasReceivedResponse: true })
        {
            sessionsViewModel.SessionSortDescriptions.Clear();
            sessionsViewModel.SessionSortDescriptions.Add(request.Response);
        }

        foreach (var sessionViewModel in sessionsViewModel.SessionViewModels)
        {
            var view = CollectionViewSource.GetDefaultView(sessionViewModel.LapViewModels);
            view.SortDescriptions.Clear();
            foreach (var sortDescription in sessionsViewModel.SessionSortDescriptions)
            {
                view.SortDescriptions.Add(sortDescription);
            }
        }
    }

    /// <summary>
    /// The Tag names the lap property to sort by; choosing the current one again reverses it.
    /// </summary>
    private void OnSortLapsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string propertyName })
        {
            return;
        }

        var current = IServiceHelper.GetService<ISessionsViewModel>().SessionSortDescriptions.FirstOrDefault();
        var direction = current.PropertyName == propertyName && current.Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        ApplyLapSort(IServiceHelper.Send(SortDescriptionRequestMessage.Create(new SortDescription(propertyName, direction))));
    }

    /// <summary>
    /// The graph's x-axis mode is kept in the settings and the graph redraws for it.
    /// </summary>
    private void OnGraphModeClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out Enums.GraphMode graphMode))
        {
            IServiceHelper.GetService<IGeneralSettingsModel>().GraphMode = graphMode;
            IServiceHelper.GetService<IFileService>().SaveSettings();
            IServiceHelper.GetService<IGraphViewModel>().GraphMode = graphMode;
        }
    }

    private void OnSessionModeClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out Enums.SessionMode sessionMode))
        {
            IServiceHelper.Send(SessionModeChangedMessage.Create(sessionMode));
        }
    }

    /// <summary>
    /// Moves the single selected lap to the next or previous one in the current sort order; the
    /// handler needs a session with a selected lap.
    /// </summary>
    private void OnStepLapClick(object sender, RoutedEventArgs e)
    {
        var hasSelectedLap = IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels.Any(s => s.LapViewModels.Any(l => l.IsSelected));
        if (hasSelectedLap && sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var step))
        {
            IServiceHelper.Send(StepChangeMessage.Create(step));
        }
    }

    private void OnResetReferenceLapClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(ResetReferenceLapMessage.Create());
    }

    /// <summary>
    /// Lists the circuit layouts found near the loaded data; choosing one re-times the laps with
    /// its start/finish.
    /// </summary>
    private void OnCircuitLayoutSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, CircuitLayoutMenu))
        {
            return;
        }

        CircuitLayoutMenu.Items.Clear();
        foreach (var circuitModel in IServiceHelper.GetService<ISessionsModel>().CircuitModels ?? [])
        {
            var item = new MenuItem { Header = circuitModel.Name, IsChecked = circuitModel.IsSelected, Tag = circuitModel };
            item.Click += OnCircuitLayoutClick;
            CircuitLayoutMenu.Items.Add(item);
        }

        if (CircuitLayoutMenu.Items.Count == 0)
        {
            CircuitLayoutMenu.Items.Add(new MenuItem { Header = "-", IsEnabled = false });
        }
    }

    private void OnCircuitLayoutClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ICircuitModel circuitModel })
        {
            ((IMainViewModel)DataContext).CurrentCircuit = circuitModel;
            IServiceHelper.Send(CircuitChangedMessage.Create(circuitModel));
        }
    }

    /// <summary>
    /// A circuit outline file drawn on the map as the user's own layout.
    /// </summary>
    private void OnLoadCircuitOutlineClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CIR (*.cir)|*.cir" };
        if (dialog.ShowDialog(this) == true)
        {
            IServiceHelper.Send(FolderPathMessage.Create(dialog.FileName));
        }
    }

    /// <summary>
    /// A channel (not a section) is put on the graph or taken off it.
    /// </summary>
    private void OnChannelClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: LibraryChannelModel channelModel } && ReferenceEquals(e.OriginalSource, sender))
        {
            channelModel.IsChecked = channelModel.Channel.IsChecked = !channelModel.Channel.IsChecked;
            IServiceHelper.Send(ChannelSelectedMessage.Create(channelModel.Channel));
        }
    }

    /// <summary>
    /// Plays or pauses every player together, as a click on a video does; on pause the graph and
    /// map cursors follow the video.
    /// </summary>
    private void OnPlayPauseClick(object sender, RoutedEventArgs e)
    {
        var isPlaying = IServiceHelper.GetService<IVideoViewModel>().IsPlaying;
        IServiceHelper.Send(PlayerStateChangeMessage.Create(isPlaying ? Enums.PlayerState.Paused : Enums.PlayerState.Playing));
        if (isPlaying)
        {
            IServiceHelper.Send(SyncTokenMessage.Create(nameof(MainView), true));
        }
    }

    private void OnStepFrameClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(UnitSignalMessage.Create());
    }

    private void OnPlaybackRateClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var step))
        {
            IServiceHelper.Send(IncrementOrDecrementMessage.Create(step));
        }
    }

    private void OnCloseAllSessionsClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(CancelSignalMessage.Create());
    }

    private void OnCloseSessionClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: ISessionViewModel sessionViewModel })
        {
            IServiceHelper.Send(SessionViewModelChangedMessage.Create(sessionViewModel));
        }
    }

    /// <summary>
    /// The session is closed and its file (and videos) renamed; the renamed file is opened again
    /// once the renamer finishes.
    /// </summary>
    private async void OnRenameSessionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: ISessionViewModel sessionViewModel })
        {
            return;
        }

        var renamer = new SessionRenamer();
        renamer.Finished += (_, _) =>
        {
            if (!string.IsNullOrEmpty(renamer.NewSessionKey))
            {
                OpenFiles([renamer.NewSessionKey]);
            }
        };
        await renamer.RenameSession(sessionViewModel.Key);
    }

    /// <summary>
    /// Puts the window back where it was last closed (when that was recorded) and shows the panes
    /// that were shown then.
    /// </summary>
    private void RestoreLayout(IGeneralSettingsModel settings, IMainViewModel mainViewModel)
    {
        if (settings.LastWidth > 0 && settings.LastHeight > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Top = settings.LastTop;
            Left = settings.LastLeft;
            Width = settings.LastWidth;
            Height = settings.LastHeight;
            WindowState = settings.LastWindowState == WindowState.Minimized ? WindowState.Normal : settings.LastWindowState;
        }

        if (settings.ViewState is { Length: 4 } viewState)
        {
            mainViewModel.DisplaySessionsView = viewState[0] == '1';
            mainViewModel.DisplayVideoView = viewState[1] == '1';
            mainViewModel.DisplayGraphView = viewState[2] == '1';
            mainViewModel.DisplayMapView = viewState[3] == '1';
        }
    }

    /// <summary>
    /// The open dialog starts in the folder of the most recent file.
    /// </summary>
    private void OnOpenExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        var recentFile = (DataContext as IMainViewModel)?.RecentFilesManager?.Documents.FirstOrDefault()?.Location.LocalPath;
        var folder = Path.GetDirectoryName(recentFile) is { Length: > 0 } recentFolder && Directory.Exists(recentFolder)
            ? recentFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var dialog = new CustomVboOpenDialog.VboOpenDialog(folder) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            OpenFiles(dialog.FileNames);
        }
    }

    private void OnRecentFileClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: DocumentReference document })
        {
            OpenFiles([document.Location.LocalPath]);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Only data files (.vbo) are taken from what is dropped.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            var dataFiles = files.Where(f => string.Equals(Path.GetExtension(f), ".vbo", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (dataFiles.Length > 0)
            {
                OpenFiles(dataFiles);
            }
        }
    }

    /// <summary>
    /// Keys pressed in the window go to the graph's shortcuts (cursor moves and the like), unless a
    /// dialog has suspended the key preview or the user is typing in a text or combo box.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not IMainViewModel { SuspendMainViewKeyPreview: false } || Keyboard.FocusedElement is TextBox or ComboBox)
        {
            return;
        }

        IServiceHelper.Send(KeyPressMessage.Create(e.Key, Keyboard.Modifiers));
    }

    private static void OpenFiles(string[] files)
    {
        IServiceHelper.Send(FileOpenRequestMessage.Create(files));
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Copies or moves a session from the logger's media: the chosen folder is scanned and, when it
    /// holds files to transfer, the transfer panel opens on it.
    /// </summary>
    private void OnTransferFilesClick(object sender, RoutedEventArgs e)
    {
        var sourceDialog = new OpenFolderDialog();
        if (sourceDialog.ShowDialog(this) != true)
        {
            return;
        }

        var transferViewModel = IServiceHelper.GetService<IFileTransferViewModel>();
        var transferService = IServiceHelper.GetService<IFileTransferService>();
        transferViewModel.SourceFolderPath = sourceDialog.FolderName;
        transferService.SeedDestinationFolderPathIfEmpty();
        transferService.ScanFiles(null);
        if (!transferViewModel.FileGroupDataCollected || transferViewModel.FileGroupData.Count == 0)
        {
            MessageBox.Show(this, CircuitToolsV3.Properties.Resources.FileTransferNoFilesToTransfer, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        new FileTransferView { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Edits the driver, vehicle, weather, notes and circuit written in the file of the first
    /// selected lap's session (or the first session); OK writes them back into that file.
    /// </summary>
    private void OnSessionInformationClick(object sender, RoutedEventArgs e)
    {
        var session = IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels().Item1.FirstOrDefault()?.Session
                      ?? IServiceHelper.GetService<ISessionsModel>().SessionModels.FirstOrDefault();
        if (session is null || !File.Exists(session.Key))
        {
            return;
        }

        var dialogueService = IServiceHelper.GetService<ICustomVboOpenDialogueService>();
        var information = new CircuitTools.SessionInformationViewModel { FileName = Path.GetFileNameWithoutExtension(session.Key) };
        dialogueService.ReadSessionInformation(information, Melmevo.FileRoutines.MelmevoDataFile.ReadFileSection(session.Key, "[session data]").FirstOrDefault());
        Implementations.Services.CustomVboOpenDialogueService.ReadCircuitDetails(information, Melmevo.FileRoutines.MelmevoDataFile.ReadFileSection(session.Key, "[circuit details]").FirstOrDefault());
        if (new CircuitTools.SessionInformationEditor(information) { Owner = this }.ShowDialog() == true)
        {
            dialogueService.SaveSessionInformation(session.Key, information);
        }
    }

    /// <summary>
    /// The reference lap is written to the chosen file.
    /// </summary>
    private void OnExportReferenceLapClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == true)
        {
            IServiceHelper.Send(SaveFileMessage.Create(dialog.FileName));
        }
    }

    /// <summary>
    /// Cuts a video clip and writes a data file for each selected lap of the selected sessions.
    /// </summary>
    private void OnExportLapVideosClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(LapKeyMessage.Create());
    }

    /// <summary>
    /// Writes every sample of each open session, all channels and the lap number, to
    /// session-export-NN.csv beside the session file.
    /// </summary>
    private void OnExportAllSamplesClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.GetService<IExportService>().ExportAllLapsAndChannels();
    }

    /// <summary>
    /// Writes every channel of the reference lap, one row per sample, to the chosen CSV file.
    /// </summary>
    private void OnExportChannelsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", DefaultExt = ".csv" };
        if (dialog.ShowDialog(this) == true)
        {
            IServiceHelper.Send(ExportChannelsMessage.Create(dialog.FileName));
        }
    }

    /// <summary>
    /// Saves the graph pane as a PNG image (the handler asks for the file).
    /// </summary>
    private void OnExportGraphImageClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(ExportMenuStateMessage.Create(Enums.ExportMenuOptions.Graph));
    }

    /// <summary>
    /// The menu item's Tag names the pane (a member of Enums.Views); the handler of the message
    /// toggles it, and Reset restores the default layout.
    /// </summary>
    private void OnTogglePaneClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out Enums.Views view))
        {
            IServiceHelper.Send(ViewDisplayStateMessage.Create(view, null));
        }
    }

    private void OnMeasureToolClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(CursorUpdateMessage.Create(CursorUpdateMessage.UpdateState.Start));
    }

    /// <summary>
    /// Insights are worked out for the first selected lap; the insights service then asks for its
    /// window. Without a selected lap the user is told to select one.
    /// </summary>
    private void OnInsightsClick(object sender, RoutedEventArgs e)
    {
        var lapModel = IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels().Item1.FirstOrDefault();
        if (lapModel is null)
        {
            MessageBox.Show(this, Properties.Resources.InsightsNoSelectedLapsPrompt, Properties.Resources.InsightsNoSelectedLapsTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IServiceHelper.GetService<IInsightsService>().GenerateInsights(lapModel.Session, lapModel);
    }

    private void OnTrackReportClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(ShowReportTrackReportMessage.Create());
    }

    private void OnReportClick(object sender, RoutedEventArgs e)
    {
        switch ((sender as MenuItem)?.Tag as string)
        {
            case "Acceleration":
                IServiceHelper.Send(ShowReportAccelerationAnalysisMessage.Create());
                break;
            case "Deceleration":
                IServiceHelper.Send(ShowReportDecelerationAnalysisMessage.Create());
                break;
            case "Gforce":
                IServiceHelper.Send(ShowReportGforceAnalysisMessage.Create());
                break;
            case "SpeedProfile":
                IServiceHelper.Send(ShowReportSpeedProfileMessage.Create());
                break;
            case "Troubleshooting":
                IServiceHelper.Send(ShowReportTroubleshootingMessage.Create());
                break;
        }
    }

    private void OnMathsChannelsClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(ShowMathsChannelsView.Create());
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(SettingsVisibilityMessage.Create(true));
    }

    private void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
        IServiceHelper.Send(UserInitiatedChangeMessage.Create(true));
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        new AboutView { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The geometry kept is the normal (restored) one, so a maximised window comes back maximised
    /// over its last normal bounds. The view state lists which panes are shown.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (DataContext is not IMainViewModel mainViewModel)
        {
            return;
        }

        var bounds = RestoreBounds.IsEmpty ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        // One character per pane in Sessions, Video, Graph, Map order, '1' for shown.
        var viewState = string.Concat(new[] { mainViewModel.DisplaySessionsView, mainViewModel.DisplayVideoView, mainViewModel.DisplayGraphView, mainViewModel.DisplayMapView }.Select(shown => shown ? '1' : '0'));
        IServiceHelper.Send(WindowLayoutMessage.Create(bounds.Top, bounds.Left, bounds.Width, bounds.Height, WindowState, IServiceHelper.GetService<IGeneralSettingsModel>().SerializedContainers, viewState));
    }
}
