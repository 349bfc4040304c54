/*
 * Builds the reports window's histograms: for a chosen channel, how long each lap spent in each
 * range of values, over the chosen sectors. The ShowReport* messages open the window preset for one
 * analysis (acceleration, deceleration, combined g, speed, satellites for troubleshooting); the
 * window sends ReportSetupFinishedMessage when it is ready and on each generate command, and the
 * report is then rebuilt from the current settings. The track report request is passed on to the
 * track report service for the selected session.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Services;

public class ReportsService(IReportsViewModel reportsViewModel, IReportSettingsViewModel reportSettingsViewModel, ISessionsModel sessionsModel)
    : ServiceBase, IReportsService,
    IRecipient<ShowReportAccelerationAnalysisMessage>, IRecipient<ShowReportDecelerationAnalysisMessage>,
    IRecipient<ShowReportGforceAnalysisMessage>, IRecipient<ShowReportSpeedProfileMessage>,
    IRecipient<ShowReportTroubleshootingMessage>, IRecipient<ShowReportTrackReportMessage>,
    IRecipient<ReportSetupFinishedMessage>, IRecipient<TriggerSignalMessage>, IRecipient<NotifySignalMessage>
{
    /// <summary>
    /// Used when the settings leave the number of ranges unset.
    /// </summary>
    private const int DefaultNumberOfRanges = 10;

    /// <summary>
    /// Which part of the channel's values an analysis keeps.
    /// </summary>
    private enum ValueSign
    {
        Any,
        Positive,
        Negative,
    }

    private ValueSign valueSign = ValueSign.Any;
    private ReportsView? reportsView;

    /// <summary>
    /// Set while PopulateReportSettings fills the trees, whose ticks then rebuild nothing.
    /// </summary>
    private bool isPopulating;

    public void Initialize()
    {
        Messenger.RegisterAll(this);
    }

    public void Receive(ShowReportAccelerationAnalysisMessage message)
    {
        ShowReport(LocalizationService.Instance["ChannelName_LongitudinalAcceleration"], null, ValueSign.Positive, absoluteValues: false);
    }

    public void Receive(ShowReportDecelerationAnalysisMessage message)
    {
        // Braking is negative longitudinal acceleration; it is shown as positive values.
        ShowReport(LocalizationService.Instance["ChannelName_LongitudinalAcceleration"], null, ValueSign.Negative, absoluteValues: true);
    }

    public void Receive(ShowReportGforceAnalysisMessage message)
    {
        ShowReport(LocalizationService.Instance["ChannelName_CombinedAcceleration"], null, ValueSign.Any, absoluteValues: false);
    }

    public void Receive(ShowReportSpeedProfileMessage message)
    {
        ShowReport(null, VBoxChannel.GPSSpeed, ValueSign.Any, absoluteValues: false);
    }

    public void Receive(ShowReportTroubleshootingMessage message)
    {
        ShowReport(null, VBoxChannel.Satellites, ValueSign.Any, absoluteValues: false);
    }

    /// <summary>
    /// Opens the track report of the session of the first selected lap (or the first session).
    /// </summary>
    public void Receive(ShowReportTrackReportMessage message)
    {
        var (selectedLapModels, selectedLapViewModels) = IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels();
        var sessionModel = selectedLapModels.FirstOrDefault()?.Session ?? sessionsModel.SessionModels.FirstOrDefault();
        if (sessionModel is null)
        {
            return;
        }

        // The track report service may be missing from the container; the request is then dropped.
        Ioc.Default.GetService<ITrackReportService>()?.ShowTrackReport(sessionModel, selectedLapViewModels.FirstOrDefault());
    }

    public void Receive(ReportSetupFinishedMessage message)
    {
        if (!reportSettingsViewModel.IsInitialized)
        {
            return;
        }

        if (reportSettingsViewModel.ChartReference is null)
        {
            var request = IServiceHelper.Send(ChartRequestMessage.Create());
            if (request is { HasReceivedResponse: true })
            {
                reportSettingsViewModel.ChartReference = request.Response;
            }
        }

        reportsViewModel.DataSeries = new ObservableCollection<ReportDataSeries>(BuildReport());
    }

    /// <summary>
    /// A lap or session was ticked or unticked in the sources tree: the open report is rebuilt.
    /// </summary>
    public void Receive(TriggerSignalMessage message) => RebuildAfterTick();

    /// <summary>
    /// A sector was ticked or unticked: the open report is rebuilt.
    /// </summary>
    public void Receive(NotifySignalMessage message) => RebuildAfterTick();

    private void RebuildAfterTick()
    {
        if (!isPopulating)
        {
            Receive(ReportSetupFinishedMessage.Create());
        }
    }

    /// <summary>
    /// Fills the channel tree, the sources (one heading per session with its laps; the selected
    /// laps checked) and the sectors (all checked) from the open sessions.
    /// </summary>
    public void PopulateReportSettings()
    {
        isPopulating = true;
        var sourceChannels = new ObservableCollection<ChannelWrapper>();
        sourceChannels.SetAvailableChannels();
        reportSettingsViewModel.ChannelsRoot = sourceChannels.SetSectionedChannelList(false);

        var selectedLapKeys = IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels().Item1.Select(l => l.Key).ToHashSet();
        var sourceRoot = new ReportSourceBase { Name = Resources.Sessions, IsHeading = true };
        foreach (var sessionModel in sessionsModel.SessionModels)
        {
            var sessionSource = new ReportSourceBase
            {
                Name = Path.GetFileNameWithoutExtension(sessionModel.Key),
                ItemKey = sessionModel.Key,
                Flags = ReportSourceType.Session,
                IsHeading = true,
            };
            foreach (var lapModel in sessionModel.LapModels)
            {
                var lapSource = new ReportSourceBase
                {
                    Name = $"{Resources.Lap} {lapModel.LapNumber}",
                    Prefix = sessionSource.Name + " ",
                    ItemKey = lapModel.Key,
                    Flags = ReportSourceType.Lap | (lapModel.IsUnfinishedLap ? 0 : ReportSourceType.Completed),
                    IsSelectable = true,
                };
                lapSource.IsChecked = selectedLapKeys.Contains(lapModel.Key);
                sessionSource.Children.Add(lapSource);
            }

            sourceRoot.Children.Add(sessionSource);
        }

        reportSettingsViewModel.ReportSourceRoot = sourceRoot;

        var numberOfSectors = sessionsModel.SessionModels.SelectMany(s => s.LapModels).Select(l => l.SectorIndices?.Length ?? 0).DefaultIfEmpty(0).Max();
        var sectorRoot = new ReportSectorBase { Name = Resources.AllSectors };
        for (var sector = 1; sector <= numberOfSectors; sector++)
        {
            var sectorItem = new ReportSectorBase { Name = string.Format(CultureInfo.CurrentCulture, Resources.SectorButtonStringFormat, sector), SectorNumber = sector, IsSelectable = true };
            sectorItem.IsChecked = true;
            sectorRoot.Children.Add(sectorItem);
        }

        reportSettingsViewModel.ReportSectorRoot = sectorRoot;
        isPopulating = false;
    }

    /// <summary>
    /// Presets the settings for one analysis and shows the window (or brings it forward and
    /// rebuilds the report when it is already open).
    /// </summary>
    private void ShowReport(string? channelName, VBoxChannel? standardChannel, ValueSign sign, bool absoluteValues)
    {
        PopulateReportSettings();
        var channels = reportSettingsViewModel.ChannelsRoot.Children.OfType<LibrarySectionModel>()
            .SelectMany(s => s.Children.OfType<LibraryChannelModel>())
            .ToList();
        var channel = standardChannel is { } vboxChannel
            ? channels.FirstOrDefault(c => c.Channel.Channel.StandardChannel == vboxChannel)
            : channels.FirstOrDefault(c => string.Equals(c.ChannelName, channelName, StringComparison.Ordinal));
        reportSettingsViewModel.SelectedChannelModel = channel ?? channels.FirstOrDefault();
        reportSettingsViewModel.AbsoluteValues = absoluteValues;
        valueSign = sign;
        reportsViewModel.WindowTitle = $"{Resources.ReportsLabel} - {reportSettingsViewModel.SelectedChannelModel?.Name}";

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (reportsView is { IsLoaded: true })
            {
                reportsView.Activate();
                IServiceHelper.Send(ReportSetupFinishedMessage.Create());
                return;
            }

            reportsView = new ReportsView { Owner = Application.Current.MainWindow };
            reportsView.Closed += (_, _) =>
            {
                reportsView = null;
                reportSettingsViewModel.IsInitialized = false;
            };
            reportsView.Show();
        });
    }

    /// <summary>
    /// One series per checked lap: the time (seconds) the lap spent in each range of the chosen
    /// channel, counting only samples in checked sectors. All series share the same ranges, which
    /// run from StartFrom (or the lowest value) in steps of Interval (or the spread divided by the
    /// number of ranges).
    /// </summary>
    private List<ReportDataSeries> BuildReport()
    {
        var channelModel = reportSettingsViewModel.SelectedChannelModel;
        if (channelModel is null)
        {
            return [];
        }

        var checkedSectors = reportSettingsViewModel.ReportSectorRoot.Children.Where(s => s.IsChecked).Select(s => s.SectorNumber).ToHashSet();
        var allSectors = reportSettingsViewModel.ReportSectorRoot.Children.All(s => s.IsChecked);
        var sessionService = IServiceHelper.GetService<ISessionService>();
        var lapValues = new List<(string name, ILapModel lapModel, List<double> values)>();
        foreach (var lapSource in reportSettingsViewModel.ReportSourceRoot.Children.SelectMany(s => s.Children).Where(l => l.IsChecked))
        {
            var lapModel = sessionService.GetSessionModelAndLapModelMatchingKey(lapSource.ItemKey).Item2;
            if (lapModel is null)
            {
                continue;
            }

            lapValues.Add((lapSource.Prefix + lapSource.Name, lapModel, GetValues(lapModel, channelModel, checkedSectors, allSectors)));
        }

        var everyValue = lapValues.SelectMany(l => l.values).ToList();
        if (everyValue.Count == 0)
        {
            return [];
        }

        var numberOfRanges = Math.Max(1, reportSettingsViewModel.NumberOfRanges ?? DefaultNumberOfRanges);
        var start = reportSettingsViewModel.StartFrom ?? Math.Floor(everyValue.Min());
        var interval = reportSettingsViewModel.Interval ?? (everyValue.Max() - start) / numberOfRanges;
        if (interval <= 0)
        {
            interval = 1;
        }

        var series = new List<ReportDataSeries>();
        foreach (var (name, lapModel, values) in lapValues)
        {
            var seconds = new double[numberOfRanges];
            foreach (var value in values)
            {
                var range = (int)Math.Floor((value - start) / interval);
                // The top of the last range belongs to it.
                if (range == numberOfRanges && value <= start + interval * numberOfRanges)
                {
                    range--;
                }

                if (range >= 0 && range < numberOfRanges)
                {
                    seconds[range] += lapModel.SampleInterval;
                }
            }

            var items = Enumerable.Range(0, numberOfRanges)
                .Select(r => new ReportGraphDataItem(
                    string.Format(CultureInfo.CurrentCulture, "{0:0.##} - {1:0.##}", start + r * interval, start + (r + 1) * interval),
                    Math.Round(seconds[r], 3)))
                .ToList();
            if (reportSettingsViewModel.SortOrder == HistogramSortOrder.Descending)
            {
                items.Reverse();
            }

            series.Add(new ReportDataSeries { Name = name, Items = items });
        }

        return series;
    }

    /// <summary>
    /// The lap's values of the channel in display units, from the samples of the checked sectors
    /// (sector k runs from the sample after SectorIndices[k - 1] to SectorIndices[k]), keeping
    /// only the analysis' sign and made absolute when asked.
    /// </summary>
    private List<double> GetValues(ILapModel lapModel, LibraryChannelModel channelModel, HashSet<int> checkedSectors, bool allSectors)
    {
        var melmevoChannel = channelModel.Channel.Channel;
        var raw = lapModel.SampleModels.Select(s => s.GetChannelValue(melmevoChannel)).ToList();
        var applyTransform = channelModel.IsMathsChannel && !channelModel.IsInternalMathsChannel;
        var values = UnitConversion.ConvertChannel(raw, melmevoChannel, applyTransform).data;

        var kept = new List<double>(values.Count);
        var sectorIndices = lapModel.SectorIndices ?? [];
        var sector = 0;
        for (var index = 0; index < values.Count; index++)
        {
            while (sector < sectorIndices.Length && index > sectorIndices[sector])
            {
                sector++;
            }

            if (!allSectors && !checkedSectors.Contains(sector + 1))
            {
                continue;
            }

            var value = values[index];
            if ((valueSign == ValueSign.Positive && value <= 0) || (valueSign == ValueSign.Negative && value >= 0))
            {
                continue;
            }

            kept.Add(reportSettingsViewModel.AbsoluteValues ? Math.Abs(value) : value);
        }

        return kept;
    }
}
