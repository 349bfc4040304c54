/*
 * Zooms the graph into a track sector and back out, and refreshes the legend readouts at the graph
 * cursor. SelectSectorBarItem groups the reference lap's samples by sector number and turns each
 * group into an x-axis range in distance, time or sample-index units. It then toggles the zoom,
 * saves or restores the sector bar margin, sets the chart range and moves the cursor to the sector
 * start through SetControllingPlayerCursorPosition. RefreshGraphLegend calls
 * SetGraphLegendForGraphCursorValue, which reads every series at the cursor, scrolls the axis when
 * needed and publishes the speed readouts per lap. The zoom state lives on graphViewModel: an
 * empty CurrentSectorBarItem means not zoomed, and PreviousSectorBarMargin holds the margin to
 * restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.DataTypes;
using Melmevo.Utilities;
namespace CircuitToolsV3.Implementations.Services;

public partial class GraphService
{
    #region Sector selection

    /// <summary>
    /// Zooms the graph into the given sector, or back out to the whole lap when a sector is already selected,
    /// then moves the controlling player to the start of the sector.
    /// </summary>
    private async Task SelectSectorBarItem(ISectorBarItem iSectorBarItem)
    {
        // In All session mode the reference is the reference session's whole-session model;
        // otherwise it is the reference lap. Nothing changes if either one is missing.
        bool isAllSessionMode = settingsService.SessionMode == SessionMode.All;
        ILapViewModel referenceLapViewModel = !isAllSessionMode
            ? lapsViewModel.ReferenceLapViewModel
            : lapService.GetReferenceSessionModel()?.WholeSessionModel.ToViewModel(LapType.Normal);
        if (referenceLapViewModel == null)
        {
            return;
        }

        (ISessionModel sessionModel, ILapModel lapModel) = lapService.GetSessionModelAndLapModelMatchingKey(referenceLapViewModel.Key);
        if (lapModel == null)
        {
            return;
        }

        string distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
        string elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        string sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

        // GroupBy keeps groups in order of first appearance and keeps samples in their original
        // order inside each group. First and Last are therefore the earliest and latest sample of
        // each sector. For example, sector values 1,1,2,2,2,3 give index pairs (0,1), (2,4) and
        // (5,5).
        List<((ISampleModel Sample, int Index) First, (ISampleModel Sample, int Index) Last)> sectors = ((IEnumerable<ISampleModel>)lapModel.SampleModels)
            .Select((sample, index) => (Sample: sample, Index: index))
            .GroupBy(item => item.Sample.GetChannelValue(sectorNumberChannel))
            .ToList()
            .Select(group => (First: group.First(), Last: group.Last()))
            .ToList();

        // Ranges are measured from the lap's first sample, so the axis starts at zero. For
        // example, with a first distance of 1200 and a sector from 1500 to 2100, the range is
        // 300..900.
        ISampleModel firstSample = sectors.First().First.Sample;
        double firstTime = firstSample.GetChannelValue(elapsedTimeChannel);
        double firstDistance = firstSample.GetChannelValue(distanceChannel);

        // All session mode always plots against time, whatever graph mode is set.
        GraphMode graphMode = isAllSessionMode ? GraphMode.Time : graphViewModel.GraphMode;
        List<(double Start, double End)> sectorRanges;
        switch (graphMode)
        {
            case GraphMode.Distance:
                sectorRanges = sectors
                    .Select(sector => (sector.First.Sample.GetChannelValue(distanceChannel) - firstDistance, sector.Last.Sample.GetChannelValue(distanceChannel) - firstDistance))
                    .ToList();
                break;
            case GraphMode.Time:
                sectorRanges = sectors
                    .Select(sector => (sector.First.Sample.GetChannelValue(elapsedTimeChannel) - firstTime, sector.Last.Sample.GetChannelValue(elapsedTimeChannel) - firstTime))
                    .ToList();
                break;
            // Any other mode uses sample indices as x values.
            default:
                sectorRanges = sectors
                    .Select(sector => ((double)sector.First.Index, (double)sector.Last.Index))
                    .ToList();
                break;
        }

        // Only regions that IsPreservedNonSectorRegion accepts survive, so any earlier sector
        // highlight is dropped on both zoom in and zoom out.
        List<Region> preservedRegions = graphViewModel.GraphRegions.Where(IsPreservedNonSectorRegion).ToList();
        graphViewModel.GraphRegions.Clear();
        foreach (Region region in preservedRegions)
        {
            graphViewModel.GraphRegions.Add(region);
        }

        // The cursor target is in seconds whatever the graph mode, and it is computed for both
        // directions. On zoom out the cursor still jumps to the clicked sector's start.
        double sectorStartSeconds = sectors[iSectorBarItem.Index].First.Sample.GetChannelValue(elapsedTimeChannel) - firstTime;

        // Any click while zoomed zooms back out, whichever sector was clicked.
        bool isZoomingIn = graphViewModel.CurrentSectorBarItem.IsEmpty();
        if (isZoomingIn)
        {
            graphViewModel.CurrentSectorBarItem = iSectorBarItem.Copy();
            // The scale stretches the clicked sector across the axis. For example, an axis width
            // of 800 and a sector size of 200 give a scale of 4, applied to every bar.
            double scale = graphViewModel.XaxisWidth / iSectorBarItem.Size;
            foreach (ISectorBarItem sectorBarItem in graphViewModel.SectorBarItems)
            {
                sectorBarItem.Scale = scale;
            }

            // The bar is shifted left by the scaled width of the earlier sectors so the chosen one
            // lines up with the axis. For example, earlier sizes 100 and 150 at scale 4 give 1000;
            // with a current left margin of 20, the new left is -980.
            double precedingWidth = graphViewModel.SectorBarItems
                .Where(sectorBarItem => sectorBarItem.Index < iSectorBarItem.Index)
                .Sum(sectorBarItem => sectorBarItem.Size * sectorBarItem.Scale);
            double left = -(precedingWidth - graphViewModel.SectorBarMargin.Left);
            // The margin is saved before it is overwritten so zoom out can restore it.
            graphViewModel.PreviousSectorBarMargin = graphViewModel.SectorBarMargin;
            graphViewModel.SectorBarMargin = new Thickness(left, 0d, 0d, 0d);

            // The highlight is added only when a session model was found. It uses the sector's
            // colour, or the default when SectorColours has no entry at that index.
            if (sessionModel != null)
            {
                graphViewModel.GraphRegions.Add(new Region(
                    sessionModel.Key,
                    iSectorBarItem.Text,
                    sectorRanges[iSectorBarItem.Index].Start,
                    sectorRanges[iSectorBarItem.Index].End,
                    graphViewModel.SectorColours.ElementAtOrDefault(iSectorBarItem.Index),
                    0.1));
            }
        }
        else
        {
            // The scale comes from CurrentSectorBarItem, which was taken from the clicked item
            // before the bars were rescaled at zoom in.
            double scale = graphViewModel.CurrentSectorBarItem.Scale;
            foreach (ISectorBarItem sectorBarItem in graphViewModel.SectorBarItems)
            {
                sectorBarItem.Scale = scale;
            }

            // The saved margin is cleared after it is restored. Resetting CurrentSectorBarItem to
            // Empty makes the next click zoom in again.
            Thickness previousMargin = graphViewModel.PreviousSectorBarMargin;
            graphViewModel.PreviousSectorBarMargin = default;
            graphViewModel.SectorBarMargin = previousMargin;
            graphViewModel.CurrentSectorBarItem = SectorBarItem.Empty;
        }

        // Zooming out spans the first sector's start to the last sector's end, which is the whole
        // lap.
        graphViewModel.CurrentChartRange = isZoomingIn
            ? new Range<double>(sectorRanges[iSectorBarItem.Index].Start, sectorRanges[iSectorBarItem.Index].End)
            : new Range<double>(sectorRanges[0].Start, sectorRanges[sectorRanges.Count - 1].End);

        // The cursor moves before the selection message is sent and before the bar is redrawn.
        await SetControllingPlayerCursorPosition((decimal)sectorStartSeconds);
        Messenger.Send(SectorSelectionChangedMessage.Create());
        UpdateSectorBar();
    }

    #endregion

    #region Cursor and legend

    /// <summary>
    /// Refreshes the graph legend for the current cursor value, unless the controlling player is showing a whole
    /// session and has not yet reached its start.
    /// </summary>
    private async void RefreshGraphLegend()
    {
        // This is async void, so exceptions are caught and logged here because no caller can
        // observe them.
        try
        {
            IVideoPlayerViewModel controllingPlayer = IServiceHelper.GetService<IVideoViewModel>().ControllingPlayer;
            // The legend is skipped only while a whole-session player (key ending in the "|All"
            // token) is before its start time.
            if (controllingPlayer != null
                && controllingPlayer.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase)
                && controllingPlayer.CurrentTimeMilliseconds < controllingPlayer.StartTimeMilliseconds)
            {
                return;
            }

            await SetGraphLegendForGraphCursorValue();
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex, false);
        }
    }

    /// <summary>
    /// Moves the graph cursor to the given elapsed time of the reference lap.
    /// </summary>
    public async Task SetControllingPlayerCursorPosition(decimal elapsedSeconds)
    {
        try
        {
            // While an anchor across a reference change is held, cursor moves are ignored.
            if (cursorAnchorAcrossReferenceChange.HasValue)
            {
                return;
            }

            ILapModel iLapModel = lapService.GetLapModel(graphViewModel.ReferenceLapKey);
            if (iLapModel == null)
            {
                return;
            }

            // A cursor at or past the axis's actual max is held there against moves forward; an
            // unset (NaN) cursor, or a move back, is always made. Without an axis there is no
            // check.
            if (graphViewModel.XAxis != null && graphViewModel.CursorValue >= graphViewModel.XAxis.ActualRange.Max
                && graphViewModel.ElapsedTimeToCursorValue(iLapModel, elapsedSeconds) >= graphViewModel.CursorValue)
            {
                return;
            }

            // The cursor is set on the UI thread. Cancellation is swallowed silently, and other
            // errors are logged.
            await InvokeOnUiThreadAsync(() => SetCursorValueFromElapsedSeconds(iLapModel, elapsedSeconds));
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex, false);
        }
    }

    /// <summary>
    /// Updates the legend text of every series for the current cursor value, scrolls the axis when the cursor
    /// passes the displayed range, and publishes the speed values per lap.
    /// </summary>
    public async Task SetGraphLegendForGraphCursorValue()
    {
        try
        {
            ILapModel referenceLapModel = lapService.GetReferenceLapModelAndViewModel().Item1;
            // With no cursor value or no reference lap, every legend shows "---". No scroll
            // happens and no message is sent.
            if (double.IsNaN(graphViewModel.CursorValue) || referenceLapModel == null)
            {
                foreach (IDataSeries series in graphViewModel.GraphData)
                {
                    series.LegendText = "---";
                    series.CanChangeColourInLegend = true;
                }

                return;
            }

            if (graphViewModel.XAxis != null)
            {
                graphViewModel.XAxis.CursorValueToDisplay = graphViewModel.CursorValue;
            }

            // The sector number rounds the converted value up and is clamped at zero. For example,
            // 2.3 gives 3 and -0.5 gives 0.
            double convertedCursorValue = graphViewModel.GetConvertedCursorValue(referenceLapModel, null);
            int sectorNumber = Math.Max(0, (int)Math.Ceiling(convertedCursorValue));
            lapService.SetSectorNumber(sectorNumber);

            Dictionary<string, string> speedLegendTexts = new Dictionary<string, string>();
            foreach (IDataSeries series in graphViewModel.GraphData)
            {
                // A series with no matching lap keeps its previous legend text.
                if (GetLapModelForSeriesKey(series.SeriesKey) == null)
                {
                    continue;
                }

                (int lowerIndex, int upperIndex) = FindBracketingIndices(series.Data, graphViewModel.CursorValue);
                // Both bracketing indices must be in range and both entries must be data points;
                // otherwise the legend shows "---". A null legend text leaves the old text in
                // place.
                if (lowerIndex >= 0 && upperIndex >= 0 && lowerIndex < series.Data.Count && upperIndex < series.Data.Count
                    && series.Data[lowerIndex] is IDataPoint lowerPoint
                    && series.Data[upperIndex] is IDataPoint upperPoint)
                {
                    string legendText = GetLegendTextAtCursor(series, lowerPoint, upperPoint, lowerIndex, upperIndex, graphViewModel.CursorValue);
                    if (legendText != null)
                    {
                        series.LegendText = legendText;
                        if (series.SeriesKey.EndsWith(SpeedSeriesKeySuffix))
                        {
                            // The lap key is the series key without the speed suffix, and only the
                            // first speed series per lap is kept.
                            string lapKey = series.SeriesKey.Substring(0, series.SeriesKey.Length - SpeedSeriesKeySuffix.Length);
                            if (!speedLegendTexts.ContainsKey(lapKey))
                            {
                                speedLegendTexts[lapKey] = series.LegendText;
                            }
                        }
                    }
                }
                else
                {
                    series.LegendText = "---";
                }
            }

            if (graphViewModel.XAxis != null)
            {
                Range<double> displayedRange = graphViewModel.XAxis.DisplayedRange;
                // Once the cursor reaches the displayed max, the window slides right by half its
                // width and keeps its width. For example, 0..100 becomes 50..150. It slides at
                // most once per call.
                if (graphViewModel.CursorValue >= displayedRange.Max)
                {
                    double halfWidth = displayedRange.Width / 2d;
                    double newMax = displayedRange.Max + halfWidth;
                    double newMin = displayedRange.Min + halfWidth;
                    await InvokeOnUiThreadAsync(() => graphViewModel.XAxis.DisplayedRange = new Range<double>(newMin, newMax));
                }
            }

            // The message is sent even when no speed readouts were collected.
            Messenger.Send(GraphLegendValuesChangedMessage.Create(speedLegendTexts, settingsService.VideoDisplayTextEnabled));
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex, false);
        }
    }

    #endregion
}
