// Handlers and helpers of MessageService that the first commit's set (MessageService.Core.cs and the other pieces it came with) calls or needs and that it
// lacks: the insights and track report windows joined from MessageService.cs (left out of the build),
// the handler of ToggleRequestMessage, and the private helpers no file of the first commit holds.
using System.Windows;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : IRecipient<RequestShow2dInsightsMessage>, IRecipient<RequestShowTrackReportMessage>
{
    #region Show Windows (joined from MessageService.cs)

    public void Receive(RequestShow2dInsightsMessage message) => ShowInsightsView(message);

    // Keeps at most one insights window open: an existing one is brought forward and retargeted,
    // otherwise a new one is created.
    private static void ShowInsightsView(RequestShow2dInsightsMessage message)
    {
        InsightsView? insightsView = MiscellaneousExtensions.FindWindow<InsightsView>();
        if (insightsView is not null)
        {
            insightsView.BringToFront();
            // The requested corner is passed to the open window only when a name was given.
            if (!string.IsNullOrEmpty(message.TargetCornerName))
            {
                string target = message.TargetCornerName;
                insightsView.Dispatcher.BeginInvoke(() => insightsView.NavigateToCorner(target), DispatcherPriority.Background);
            }

            return;
        }
        // A new window gets the corner through PendingTargetCorner instead, since it has not
        // loaded yet; its owner is the main window.
        new InsightsView
        {
            Owner = Application.Current.MainWindow,
            PendingTargetCorner = message.TargetCornerName
        }.Show();
    }

    public void Receive(RequestShowTrackReportMessage message) => ShowTrackReportView();

    // Same single-instance rule as the insights window, but with no target to pass on.
    private static void ShowTrackReportView()
    {
        TrackReportView? existingWindow = MiscellaneousExtensions.FindWindow<TrackReportView>();
        if (existingWindow is not null)
        {
            existingWindow.BringToFront();
            return;
        }
        new TrackReportView
        {
            Owner = Application.Current.MainWindow
        }.Show();
    }

    // Runs after a session has closed (joined from MessageService.cs): the insights and track report
    // windows stay open and each refreshes its own content.
    private static void RefreshIndependentViews()
    {
        MiscellaneousExtensions.FindWindow<InsightsView>()?.RefreshAfterSessionClosed();
        TrackReportView? trackReportView = MiscellaneousExtensions.FindWindow<TrackReportView>();
        if (trackReportView?.DataContext is ITrackReportViewModel trackReportViewModel)
        {
            IServiceHelper.GetService<Interfaces.Services.ITrackReportService>().RefreshAfterSessionClosed(trackReportViewModel);
        }
    }

    /// <summary>
    /// The selected laps or the open sessions changed: the insights lap list and the laps the track
    /// report offers are rebuilt.
    /// </summary>
    private static void SendSessionsChanged()
    {
        IServiceHelper.Send(SessionsChangedMessage.Create());
        IServiceHelper.Send(RefreshAvailableLapsMessage.Create());
    }

    #endregion

    /// <summary>
    /// Sent when a sector display setting changes (highlighting, corner labels, palette) or lap timing
    /// settings change: the sector colours are assigned again and the sector bar and map redrawn.
    /// </summary>
    public async void Receive(ToggleRequestMessage message)
    {
        try
        {
            sessionService.AssignColoursToSectors();
            graphService.UpdateSectorBarItems();
            await mapService.RedrawMapAsync(false);
        }
        catch (Exception exception)
        {
            Melmevo.Utilities.RLLogger.GetLogger().LogException(exception, false);
        }
    }

    #region Lap tables

    /// <summary>
    /// The summary table lists the ideal laps and the reference lap; a new reference lap takes the
    /// place of the previous one there.
    /// </summary>
    private async Task HandleSummaryTableSelectionLogicAsync(ILapViewModel referenceLapViewModel)
    {
        await InvokeOnUiThreadAsync(() =>
        {
            var summaryLaps = sessionsViewModel.SummaryLapViewModels;
            foreach (ILapViewModel lap in summaryLaps.Where(l => !l.IsIdealLap && !ReferenceEquals(l, referenceLapViewModel)).ToList())
            {
                summaryLaps.Remove(lap);
            }

            if (!summaryLaps.Contains(referenceLapViewModel))
            {
                summaryLaps.Add(referenceLapViewModel);
            }
        });
    }

    /// <summary>
    /// Takes laps that are no longer selected out of the summary table.
    /// </summary>
    private void ClearSelection()
    {
        var summaryLaps = sessionsViewModel.SummaryLapViewModels;
        foreach (ILapViewModel lap in summaryLaps.Where(l => !l.IsSelected && !l.IsReferenceLap).ToList())
        {
            summaryLaps.Remove(lap);
        }
    }

    private static bool SessionHasIdealLap(ISessionViewModel iSessionViewModel) => iSessionViewModel.IdealLapViewModel != null;

    private static ILapViewModel GetIdealLapViewModel(ISessionViewModel iSessionViewModel) => iSessionViewModel.IdealLapViewModel;

    private void RefreshLapTable()
    {
        foreach (ISessionViewModel iSessionViewModel in sessionsViewModel.SessionViewModels)
        {
            iSessionViewModel.RefreshLaps();
        }
    }

    private void RefreshSummaryTable() => sessionsViewModel.RaisePropertyChanged(nameof(ISessionsViewModel.SummaryLapViewModels));

    #endregion

    #region Split points, sectors, settings

    /// <summary>
    /// Before the gates move, the cursor's spot on the track is kept so that it can be put back on
    /// the same spot of the laps made from the new gates.
    /// </summary>
    private void OnSplitPointsChanging() => graphService.BeginPreserveCursorAcrossReferenceChange();

    private void OnSplitPointsChanged()
    {
        graphService.RestorePreservedCursorAcrossReferenceChange();
        graphService.EnsureXAxisValueDisplayed();
        // The new gates are kept with the active session's settings.
        Messenger.Send(SessionModelChangedMessage.Create(null));
    }

    /// <summary>
    /// Sectors are generated again for every session in the current mode, then the lap deltas and
    /// the sector bar follow them.
    /// </summary>
    private async Task RegenerateSectorsAsync()
    {
        await Task.Run(() => IServiceHelper.GetService<ISectorGenerator>().ForAllSessions());
        sessionService.UpdateLapDeltasForSessionView();
        sessionService.AssignColoursToSectors();
        graphService.UpdateSectorBar();
    }

    /// <summary>
    /// The settings window's change flags, saved and reset, in the order the settings handler reads
    /// them: processing, map, sectors, laps, timing, draw options. A chart refresh also takes the
    /// laps branch, the one that rebuilds the graph.
    /// </summary>
    private (bool, bool, bool, bool, bool, bool) GetSettingsChanges()
    {
        var flags = SaveSettingsAndResetRefreshFlags();
        return (flags.IsRebuildRecommended, flags.IsMapRefreshRequired, flags.IsSectorRegenerationRequested,
                flags.IsLapRealignmentRequested || flags.IsChartRefreshRequired, flags.IsChartRefreshRequired, flags.IsVideoRefreshRequired);
    }

    private void RefreshMapLayer()
    {
        mapViewModel.UpdateMapVisibility();
        mapViewModel.UpdateMapContextInfo();
    }

    /// <summary>
    /// Loads the chosen files as sessions, then runs the steps that follow a file load.
    /// </summary>
    private async Task HandleLoadSelectedFiles(FileOpenRequestMessage message)
    {
        await IServiceHelper.GetService<ISessionFromVboSync>().AddSessions(message);
        message.FailureMessages.ReportToUser();
        await HandleFileLoad(message);
        message.FileLoadCompleted?.Invoke();
    }

    #endregion
}
