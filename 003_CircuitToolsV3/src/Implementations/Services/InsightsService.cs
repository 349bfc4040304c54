/*
 * Analyses the acceleration channels of one lap and turns each braking or cornering event into
 * chart series, track-map segments, friction-circle points and coaching scores. GenerateInsights
 * drives the flow. Analyse finds events, from the circuit's corner definitions when present and
 * otherwise from a longitudinal threshold. AssignCornerNames and ApplyCircuitNotes then label the
 * events, ComputeSessionPeaks gathers session-wide reference figures from every lap, and a
 * per-event loop fills windows, texts and good/bad flags. The flags feed a per-corner severity map
 * held in instance state with a key that lets GetCornerSeverities skip needless reruns. Unless
 * suppressed, the results also reach the insights view model with reference-lap overlays and a
 * session friction-circle hull, and CommitEventNotesToSession writes edited notes back.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using Melmevo.Core;
using Melmevo.Utilities;
using Melmevo.DataSource;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Keeps per-corner severities and the key of the inputs that produced them between calls, so
/// GenerateInsights and GetCornerSeverities must run on the same instance for that cache to work.
/// </summary>
public class InsightsService : IInsightsService
{
    /// <summary>
    /// Smoothed longitudinal g below which the threshold detector starts a braking event; a sample
    /// of -0.4 starts one, -0.3 does not.
    /// </summary>
    private const double BrakingThresholdG = -0.35;
    /// <summary>
    /// Looser braking test used when walking back from a defined corner: any smoothed sample below
    /// -0.1 counts as braking, so light braking just before the corner joins the zone.
    /// </summary>
    private const double CornerBrakingThresholdG = -0.1;
    /// <summary>
    /// Absolute lateral g above which a sample inside the braking window counts as cornering;
    /// FindAveragingWindow stretches the averaging end to the first such sample.
    /// </summary>
    private const double LatAccSignificanceThreshold = 0.15;
    /// <summary>
    /// Fraction of the band peak that bounds the averaging window; both values are negative, so
    /// with a peak of -1.0 only samples below -0.75 can start or end the window.
    /// </summary>
    private const double PeakPercentageForAveraging = 0.75;
    /// <summary>
    /// Absolute lateral g that marks turn-in, used by both FindTurnInPoint and FindTurnInFromPeak.
    /// </summary>
    private const double TurnInLatAccThreshold = 0.25;
    /// <summary>
    /// Seconds that, times the sample rate, give the default single-axis smoothing window, forced
    /// odd and at least 3; at 20 Hz this is 6 | 1 = 7 samples.
    /// </summary>
    private const double SustainedAccWindow = 0.3;
    private const double PeakSearchWindowSeconds = 1.0;
    /// <summary>
    /// How far before the brake start FindTurnInFromPeak may search back for turn-in.
    /// </summary>
    private const double TurnInSearchWindowSeconds = 2.0;
    /// <summary>
    /// Length of a quiet run, in seconds, that ends FindTurnInPoint's backward walk; at 20 Hz a run
    /// of more than 10 samples below the turn-in threshold stops it.
    /// </summary>
    private const double TurnInBackwardsQuietToleranceSeconds = 0.5;
    /// <summary>
    /// Seconds of data shown before the brake event start on the braking chart and braking track
    /// section.
    /// </summary>
    private const double BrakeWindowPrePadSeconds = 0.5;
    /// <summary>
    /// Seconds added after the brake event end; at zero the braking window closes exactly at
    /// BrakeEventEndIndex.
    /// </summary>
    private const double BrakeWindowPostPadSeconds = 0.0;
    /// <summary>
    /// Seconds after the corner exit over which the cornering track section fades from full to zero
    /// opacity.
    /// </summary>
    private const double CornerExitFadeOutSeconds = 0.5;
    /// <summary>
    /// Largest combined g accepted by IsPlausibleG; it is compared in squared form, so the test is
    /// against 36.
    /// </summary>
    private const double MaxPlausibleCombinedG = 6.0;
    /// <summary>
    /// Percentile used for the session friction-circle and lateral ceilings, so only the top
    /// half-percent of samples can lie above them.
    /// </summary>
    private const double CeilingPercentile = 99.5;

    /// <summary>
    /// Key built by BuildSeverityKey after the last GenerateInsights run; null until the first run,
    /// which makes the first GetCornerSeverities call always regenerate.
    /// </summary>
    private string? lastSeverityKey;

    /// <summary>
    /// Worst severity per corner name from the latest run, compared ordinally; cleared and refilled
    /// by UpdateCornerSeverities and handed out directly by GetCornerSeverities.
    /// </summary>
    private readonly Dictionary<string, CornerInsightSeverity> cornerSeverities = new(StringComparer.Ordinal);

    #region Methods

    /// <summary>
    /// Rejects NaN or infinite values and any pair whose combined magnitude exceeds the 6 g limit;
    /// for example (4, 4) gives 32, which is at most 36 and kept, while (5, 4) gives 41 and is
    /// rejected.
    /// </summary>
    private static bool IsPlausibleG(double latG, double longG)
    {
        if (!double.IsFinite(latG) || !double.IsFinite(longG))
            return false;
        // Squared magnitude avoids a square root; it is compared against the squared limit.
        var magnitudeSq = latG * latG + longG * longG;
        return magnitudeSq <= MaxPlausibleCombinedG * MaxPlausibleCombinedG;
    }

    /// <summary>
    /// Linear interpolation between the two nearest ranks of a sorted copy, so the caller's list
    /// order is untouched; an empty list gives 0 and a single value gives itself.
    /// </summary>
    private static double Percentile(List<double> values, double percentile)
    {
        if (values.Count == 0)
            return 0;
        var sorted = values.ToArray();
        Array.Sort(sorted);
        if (sorted.Length == 1)
            return sorted[0];
        // Rank on a 0 to Count-1 scale after clamping the percentile to 0–100; with 5 values and
        // 99.5 the rank is 3.98, so the result is sorted[3] + 0.98 × (sorted[4] − sorted[3]).
        var rank = Math.Clamp(percentile, 0, 100) / 100.0 * (sorted.Length - 1);
        var floorIndex = (int)Math.Floor(rank);
        var ceilIndex = (int)Math.Ceiling(rank);
        // An exact integer rank needs no interpolation.
        if (floorIndex == ceilIndex)
            return sorted[floorIndex];
        return sorted[floorIndex] + (sorted[ceilIndex] - sorted[floorIndex]) * (rank - floorIndex);
    }

    /// <summary>
    /// Runs the full pipeline for one lap. showView sends the message that opens the insights view
    /// with targetCornerName, and updateViewModel false stops once severities and their key are
    /// stored, which is how GetCornerSeverities refreshes without touching the view model or the
    /// reference overlays.
    /// </summary>
    public void GenerateInsights(ISessionModel iSessionModel, ILapModel iLapModel, bool showView = true,
        string? targetCornerName = null, bool updateViewModel = true)
    {
        // A whole-session lap is swapped for the session's first lap so that event indices refer
        // to a real lap; BuildSeverityKey makes the same swap so keys stay comparable.
        if (iLapModel.IsWholeSession() && iSessionModel.LapModels.Count > 0)
            iLapModel = iSessionModel.LapModels.First();

        var iSessionsModel = IServiceHelper.GetService<ISessionsModel>();
        var corners = iSessionsModel.CurrentCircuit?.Corners;
        // A non-empty user-defined layout wins over the circuit outline; the chosen outline is
        // only used to name events when there are no corner definitions.
        var cirOutline = (iSessionsModel.UserDefinedCircuitLayoutSamples is { Count: > 0 }
                             ? iSessionsModel.UserDefinedCircuitLayoutSamples
                             : iSessionsModel.CurrentCircuit?.OutlineSamples);
        var iGeneralSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();

        // When graph smoothing is enabled for corner detection, the graph's acceleration smoothing
        // replaces the rate-derived windows in Analyse and ComputeSessionPeaks, so detection runs
        // on the same curves the graph shows.
        int? graphSmoothingOverride =
            iGeneralSettingsModel.UseGraphSmoothingForCornerDetection
                ? (int)iGeneralSettingsModel.AccelerationSmoothing
                : null;

        // Analyse smooths with its own windows; the series smoothed below are separate copies used
        // for the charts, maps and per-event peaks.
        var result = Analyse(iSessionModel, iLapModel, corners, graphSmoothingOverride);
        // Only events still unnamed are named here; events from corner definitions already carry
        // their corner's name.
        AssignCornerNames(result.BrakingEvents, corners, iLapModel, cirOutline, iSessionModel.CircuitNotes);
        // Named circuit corners, compared ordinally; ApplyCircuitNotes only matches notes by name
        // for these.
        var validCornerNames = new HashSet<string>(
            corners?.Where(c => !string.IsNullOrWhiteSpace(c.Name)).Select(c => c.Name) ?? [],
            StringComparer.Ordinal);
        // Notes are attached after naming because matching relies on CornerName and
        // CornerSampleIndex.
        ApplyCircuitNotes(result.BrakingEvents, iSessionModel, validCornerNames);

        // All values stay in g internally; the multiplier converts them only when building display
        // values, and g itself uses 1.0.
        var (accMultiplier, accLabel) = iGeneralSettingsModel.AccelerationUnits switch
        {
            AccelerationUnit.MetresPerSecondSquared => (AccelerationConstants.GToMetresPerSecondSquared, Resources.Acceleration_M),
            AccelerationUnit.FeetPerSecondSquared => (AccelerationConstants.GToFeetPerSecondSquared, Resources.Acceleration_F),
            _ => (1.0, Resources.Acceleration_G)
        };

        // Standard numeric format string, for example "F2" for two decimal places.
        var displayFormat = $"F{iGeneralSettingsModel.DecimalPlaces}";
        // In all-sessions mode the x axis is always time; otherwise it follows the graph's current
        // mode.
        var graphMode = iGeneralSettingsModel.SessionMode == SessionMode.All
            ? GraphMode.Time
            : IServiceHelper.GetService<IGraphViewModel>().GraphMode;

        // Display smoothing uses result.LogRate and may differ from the windows Analyse used for
        // detection.
        var generateInsightsSmoothingSamples = GetSmoothingSamples(iGeneralSettingsModel, result.LogRate);
        var longAcc = Maths.WindowSmooth(result.LongAccRaw, generateInsightsSmoothingSamples);
        var latAcc = Maths.WindowSmooth(result.LatAccRaw, generateInsightsSmoothingSamples);
        var comboG = Maths.WindowSmooth(result.ComboGraw, generateInsightsSmoothingSamples);

        // Holds the largest absolute peak lateral g over this lap's events, or 0 with no events;
        // it is the reference for the no-braking turn-in score.
        var session75pctComboG = result.BrakingEvents.Count > 0
            ? result.BrakingEvents.Max(e => Math.Abs(e.LatAccMaxSigned))
            : 0;

        // Session-wide braking peak, per-corner braking peaks and friction and lateral ceilings,
        // all computed across every lap of the session.
        var (sessionPeakGMagnitude, sessionPeakGMagnitudeByCorner, sessionFrictionCircleCeilingG, sessionLatMagnitudeCeilingG) =
            ComputeSessionPeaks(iSessionModel, corners, result.BrakingEvents, graphSmoothingOverride);

        for (var i = 0; i < result.BrakingEvents.Count; i++)
        {
            var brakingEvent = result.BrakingEvents[i];
            // Lower bound that keeps this event's windows out of the previous corner: the event's
            // own recorded value when positive, else the previous event's cornering end, else the
            // lap start.
            var previousCornerExitSampleIndex = brakingEvent.PreviousCornerExitSampleIndex > 0
                ? brakingEvent.PreviousCornerExitSampleIndex
                : i > 0
                    ? result.BrakingEvents[i - 1].CorneringEventEndIndex
                    : 0;

            int brakeWindowStartIndex;
            int brakeWindowEndIndex;
            int cornerWindowStartIndex;
            int cornerWindowEndIndex;

            // With no braking zone, the braking and cornering windows are the same span, from one
            // second before turn-in to one second after the cornering end.
            if (brakingEvent.NoBrakingZone)
            {
                // One second of samples at the log rate.
                var prePad = (int)(result.LogRate * 1.0);
                brakeWindowStartIndex = cornerWindowStartIndex = Math.Max(previousCornerExitSampleIndex,
                    brakingEvent.TurnInPointIndex - prePad);
                brakeWindowEndIndex =
                    cornerWindowEndIndex = Math.Min(comboG.Count, brakingEvent.CorneringEventEndIndex + prePad);
            }
            else
            {
                // Braking window: half a second before brake start to brake end, never earlier
                // than the previous exit; at 20 Hz, brake start 400 and previous exit 395 give a
                // start of 395 rather than 390.
                var preSamples = (int)(result.LogRate * BrakeWindowPrePadSeconds);
                var postSamples = (int)(result.LogRate * BrakeWindowPostPadSeconds);
                brakeWindowStartIndex = Math.Max(previousCornerExitSampleIndex,
                    brakingEvent.BrakeEventStartIndex - preSamples);
                brakeWindowEndIndex = Math.Min(comboG.Count, brakingEvent.BrakeEventEndIndex + postSamples);

                // Cornering window: one second before brake start to one second after the
                // cornering end, again bounded below by the previous exit.
                var cornerPrePad = (int)(result.LogRate * 1.0);
                cornerWindowStartIndex = Math.Max(previousCornerExitSampleIndex,
                    brakingEvent.BrakeEventStartIndex - cornerPrePad);
                cornerWindowEndIndex = Math.Min(comboG.Count, brakingEvent.CorneringEventEndIndex + cornerPrePad);
            }

            // When clipping by the previous exit has emptied the window, it restarts half a second
            // before its anchor, ignoring the previous exit.
            if (brakeWindowStartIndex >= brakeWindowEndIndex)
            {
                var prePad = (int)(result.LogRate * BrakeWindowPrePadSeconds);
                brakeWindowStartIndex = Math.Max(0, (brakingEvent.NoBrakingZone
                    ? brakingEvent.TurnInPointIndex
                    : brakingEvent.BrakeEventStartIndex) - prePad);
            }

            // Same recovery for the cornering window, with a one-second pad.
            if (cornerWindowStartIndex >= cornerWindowEndIndex)
            {
                var prePad = (int)(result.LogRate * 1.0);
                cornerWindowStartIndex = Math.Max(0, (brakingEvent.NoBrakingZone
                    ? brakingEvent.TurnInPointIndex
                    : brakingEvent.BrakeEventStartIndex) - prePad);
            }

            // Forces at least one sample, as long as the start lies inside the data, so GetRange,
            // Min, Max and the first and last x values below have something to work on.
            if (brakeWindowEndIndex <= brakeWindowStartIndex)
                brakeWindowEndIndex = Math.Min(comboG.Count, brakeWindowStartIndex + 1);

            if (cornerWindowEndIndex <= cornerWindowStartIndex)
                cornerWindowEndIndex = Math.Min(comboG.Count, cornerWindowStartIndex + 1);

            // Windows are cut from the display-smoothed series, not the detection series.
            var brakeLongValues = longAcc.GetRange(brakeWindowStartIndex, brakeWindowEndIndex - brakeWindowStartIndex);
            var cornerComboValues =
                comboG.GetRange(cornerWindowStartIndex, cornerWindowEndIndex - cornerWindowStartIndex);

            // X values in the graph's current units; GetXValues stops at the lap's last sample, so
            // a list can be shorter than the requested count.
            var brakeXValues = GetXValues(iLapModel, brakeWindowStartIndex,
                brakeWindowEndIndex - brakeWindowStartIndex);
            var cornerXValues = GetXValues(iLapModel, cornerWindowStartIndex,
                cornerWindowEndIndex - cornerWindowStartIndex);
            // Turn-in cursor x, clamped into the window; a turn-in earlier than the window start
            // uses the first x value.
            var brakeAnchorX = brakeXValues[Math.Clamp(brakingEvent.TurnInPointIndex - brakeWindowStartIndex, 0, brakeXValues.Count - 1)];
            var corneringAnchorX = cornerXValues[Math.Clamp(brakingEvent.TurnInPointIndex - cornerWindowStartIndex, 0, cornerXValues.Count - 1)];
            var brakeGraphStart = brakeXValues[0];
            var brakeGraphEnd = brakeXValues[^1];
            var cornerGraphStart = cornerXValues[0];
            var cornerGraphEnd = cornerXValues[^1];

            brakingEvent.TurnInPointElapsedSeconds = GetElapsedSeconds(iLapModel, brakingEvent.TurnInPointIndex);
            // The chart start is the earlier of the two window starts, turned into seconds from
            // the lap's first sample.
            brakingEvent.ChartStartElapsedSeconds = GetElapsedSeconds(iLapModel, Math.Min(brakeWindowStartIndex, cornerWindowStartIndex));
            // The stored window indices are reused by ApplyReferenceLap to cut matching reference
            // windows.
            brakingEvent.BrakeWindowStartIndex = brakeWindowStartIndex;
            brakingEvent.BrakeWindowEndIndex = brakeWindowEndIndex;
            brakingEvent.CorneringWindowStartIndex = cornerWindowStartIndex;
            brakingEvent.CorneringWindowEndIndex = cornerWindowEndIndex;

            // Each point pairs an x value with the smoothed value in display units; the index
            // lambda relies on the x list being as long as the value list.
            brakingEvent.LongAccs = brakeLongValues.Select((v, i) => new Point(brakeXValues[i], v * accMultiplier)).ToList();
            // Axis limits are rounded outward to 0.1; a minimum of -1.23 becomes -1.3 and a
            // maximum of 0.07 becomes 0.1.
            brakingEvent.LongAccYMin = Math.Floor(brakeLongValues.Min() * accMultiplier * 10) / 10;
            brakingEvent.LongAccYMax = Math.Ceiling(brakeLongValues.Max() * accMultiplier * 10) / 10;

            brakingEvent.ComboGs = cornerComboValues.Select((v, i) => new Point(cornerXValues[i], v * accMultiplier)).ToList();
            brakingEvent.ComboGYMin = Math.Floor(cornerComboValues.Min() * accMultiplier * 10) / 10;
            brakingEvent.ComboGYMax = Math.Ceiling(cornerComboValues.Max() * accMultiplier * 10) / 10;

            // Friction-circle points are (lateral, longitudinal) in g over the cornering window,
            // not converted to display units, stopping at the shorter series.
            var frictionCirclePoints = new List<Point>(cornerWindowEndIndex - cornerWindowStartIndex);
            for (var frictionIndex = cornerWindowStartIndex;
                 frictionIndex < cornerWindowEndIndex && frictionIndex < latAcc.Count && frictionIndex < longAcc.Count;
                 frictionIndex++)
            {
                frictionCirclePoints.Add(new Point(latAcc[frictionIndex], longAcc[frictionIndex]));
            }

            brakingEvent.FrictionCirclePoints = frictionCirclePoints;

            // Corner exit from the definition's exit point when positive, otherwise the cornering
            // end.
            var cornerExitIdx = brakingEvent.CornerExitSampleIndex > 0
                ? brakingEvent.CornerExitSampleIndex
                : brakingEvent.CorneringEventEndIndex;
            // Fade length of at least one sample, so the opacity division never divides by zero;
            // at 20 Hz it is 10 samples.
            var fadeOutSamples = Math.Max(1, (int)(result.LogRate * CornerExitFadeOutSeconds));
            // The track map runs to the later of the cornering window end and the fade's last
            // sample, capped at the sample count.
            var trackMapEndIdx = Math.Min(comboG.Count, Math.Max(cornerWindowEndIndex, cornerExitIdx + fadeOutSamples + 1));

            // Cornering map min and max texts cover the whole track-map range, fade included.
            var corneringTrackSectionComboG = comboG.GetRange(cornerWindowStartIndex,
                trackMapEndIdx - cornerWindowStartIndex);

            brakingEvent.BrakingMapMinText =
                (brakeLongValues.Min() * accMultiplier).ToString(displayFormat) + " " + accLabel;
            brakingEvent.BrakingMapMaxText =
                (brakeLongValues.Max() * accMultiplier).ToString(displayFormat) + " " + accLabel;
            brakingEvent.CorneringMapMinText =
                (corneringTrackSectionComboG.Min() * accMultiplier).ToString(displayFormat) + " " + accLabel;
            brakingEvent.CorneringMapMaxText =
                (corneringTrackSectionComboG.Max() * accMultiplier).ToString(displayFormat) + " " + accLabel;

            // Braking track section with position and accelerations per sample; IsPadding marks
            // samples outside the detected brake event, such as the half-second pre-pad.
            var brakingTrackSection = new List<TrackMapPoint>(brakeWindowEndIndex - brakeWindowStartIndex);
            for (var trackIndex = brakeWindowStartIndex;
                 trackIndex < brakeWindowEndIndex && trackIndex < iLapModel.SampleModels.Count;
                 trackIndex++)
            {
                brakingTrackSection.Add(new TrackMapPoint
                {
                    Latitude = iLapModel.SampleModels[trackIndex].GetChannelValue(VBoxChannel.Latitude),
                    Longitude = iLapModel.SampleModels[trackIndex].GetChannelValue(VBoxChannel.Longitude),
                    LongAcc = longAcc[trackIndex],
                    ComboG = comboG[trackIndex],
                    IsPadding = trackIndex < brakingEvent.BrakeEventStartIndex ||
                                trackIndex > brakingEvent.BrakeEventEndIndex
                });
            }

            brakingEvent.TrackSection = brakingTrackSection;
            brakingEvent.TrackSectionStartIndex = brakeWindowStartIndex;

            // Cornering track section; opacity stays 1 up to the exit and then falls linearly, so
            // with a 10-sample fade a sample 3 past the exit gets 0.7 and one 10 past gets 0.
            var corneringTrackSection = new List<TrackMapPoint>(Math.Max(0, trackMapEndIdx - cornerWindowStartIndex));
            for (var trackIndex = cornerWindowStartIndex;
                 trackIndex < trackMapEndIdx && trackIndex < iLapModel.SampleModels.Count;
                 trackIndex++)
            {
                corneringTrackSection.Add(new TrackMapPoint
                {
                    Latitude = iLapModel.SampleModels[trackIndex].GetChannelValue(VBoxChannel.Latitude),
                    Longitude = iLapModel.SampleModels[trackIndex].GetChannelValue(VBoxChannel.Longitude),
                    LongAcc = longAcc[trackIndex],
                    ComboG = comboG[trackIndex],
                    IsPadding = trackIndex < brakingEvent.BrakeEventStartIndex,
                    Opacity = trackIndex <= cornerExitIdx
                        ? 1.0
                        : Math.Max(0.0, 1.0 - (double)(trackIndex - cornerExitIdx) / fadeOutSamples)
                });
            }

            brakingEvent.CorneringTrackSection = corneringTrackSection;
            brakingEvent.CorneringTrackSectionStartIndex = cornerWindowStartIndex;

            // -- Coaching feedback ------------------------------------------------
            var rawPeakLongAcc = Math.Abs(result.MaxInLapLongAcc);
            // Lap reference peak is the mean around the lap's deepest braking; the event's average
            // braking over its averaging window, as a magnitude, is the braking force scored
            // below.
            var rawCombinedAcc = Math.Abs(brakingEvent.LongAccAvg);

            // Turn-in score, clamped to 0–100. No braking: peak lateral as a share of the lap's
            // largest, e.g. 0.9 / 1.2 gives 75. Braking: 100 minus the combined-g dip as a share
            // of peak braking, e.g. dip 0.2 against -1.0 gives 80. Either is 0 when its reference
            // is not above 0.1.
            var turnIn = brakingEvent.NoBrakingZone
                ? session75pctComboG > 0.1
                    ? Math.Clamp((int)(Math.Abs(brakingEvent.LatAccMaxSigned) / session75pctComboG * 100), 0, 100)
                    : 0
                : Math.Abs(brakingEvent.MaxInCornerLongAcc) > 0.1
                    ? Math.Clamp((int)(100 - brakingEvent.ComboGdip / -brakingEvent.MaxInCornerLongAcc * 100), 0, 100)
                    : 0;

            // Band peak around the event's deepest braking, as a magnitude.
            var rawSessionPeakLongAcc = Math.Abs(brakingEvent.LongAccMax);

            // Consistency is average braking as a percentage of the event's band peak, truncated;
            // an average of 0.8 against a peak of 1.0 gives 80, and a zero peak gives 0.
            var consistency = rawSessionPeakLongAcc > 0
                ? (int)(rawCombinedAcc / rawSessionPeakLongAcc * 100)
                : 0;

            // Store raw acceleration values
            var rawLat = Math.Abs(brakingEvent.LatAccMaxSigned);
            // Display values in the chosen unit and decimal format.
            var braking_forceValue = rawCombinedAcc * accMultiplier;
            var braking_forceValueText = braking_forceValue.ToString(displayFormat);
            var turnInAccValue = rawLat * accMultiplier;
            var turnInAccValueText = turnInAccValue.ToString(displayFormat);
            brakingEvent.BrakingForceValueText = $"{braking_forceValueText} {accLabel}";
            brakingEvent.TurnInForceValueText = $"{turnInAccValueText} {accLabel}";
            // Session peak magnitude in display units.
            var sessionPeakDisplay = Math.Abs(sessionPeakGMagnitude) * accMultiplier;
            var sessionPeakDisplayText = sessionPeakDisplay.ToString(displayFormat);
            // Per-corner session peak, falling back to this event's own band peak when the corner
            // is not in the map, as with threshold-detected events.
            var cornerPeakGSigned = sessionPeakGMagnitudeByCorner.GetValueOrDefault(brakingEvent.CornerName, brakingEvent.LongAccMax);
            var cornerPeakDisplay = Math.Abs(cornerPeakGSigned) * accMultiplier;
            var cornerPeakDisplayText = cornerPeakDisplay.ToString(displayFormat);
            var lapBrakingPeakLongAcc = result.MaxInLapLongAcc;
            var lapBrakingPeakDisplay = Math.Abs(lapBrakingPeakLongAcc) * accMultiplier;
            var lapBrakingPeakDisplayText = lapBrakingPeakDisplay.ToString(displayFormat);
            // The resource format strings take the value text followed by the unit label.
            brakingEvent.PeakGSessionText = string.Format(Resources.CoachPeakGSession, sessionPeakDisplayText, accLabel);
            brakingEvent.PeakGLapText = string.Format(Resources.CoachPeakGLap, lapBrakingPeakDisplayText, accLabel);
            brakingEvent.PeakGCornerText = string.Format(Resources.CoachPeakGCorner, cornerPeakDisplayText, accLabel);
            // Numeric copies are rounded to the configured decimal places.
            brakingEvent.PeakGSessionValue = Math.Round(Math.Abs(sessionPeakGMagnitude) * accMultiplier, iGeneralSettingsModel.DecimalPlaces);
            brakingEvent.PeakGCornerValue = Math.Round(Math.Abs(cornerPeakGSigned) * accMultiplier, iGeneralSettingsModel.DecimalPlaces);
            brakingEvent.PeakCornerAllLapsText = string.Format(Resources.CoachPeakCornerAllLaps, cornerPeakDisplayText, accLabel);

            // Friction circle bounds: brakeEventStart → corneringEventEnd inclusive
            var fcStartIdx = Math.Clamp(brakingEvent.BrakeEventStartIndex, 0,
                Math.Max(0, comboG.Count - 1));
            // The friction-circle end is clamped to at least the start and to the last combined-g
            // index, so the loop below never runs backwards.
            var fcEndIdx = Math.Clamp(brakingEvent.CorneringEventEndIndex, fcStartIdx,
                Math.Max(fcStartIdx, comboG.Count - 1));
            var peakInCornerG = 0.0;
            // Peak combined g from brake start to cornering end inclusive, skipping samples
            // IsPlausibleG rejects.
            for (var fcIndex = fcStartIdx; fcIndex <= fcEndIdx && fcIndex < latAcc.Count && fcIndex < longAcc.Count; fcIndex++)
            {
                if (!IsPlausibleG(latAcc[fcIndex], longAcc[fcIndex]))
                    continue;
                var magnitude = Math.Sqrt(latAcc[fcIndex] * latAcc[fcIndex] + longAcc[fcIndex] * longAcc[fcIndex]);
                if (magnitude > peakInCornerG)
                    peakInCornerG = magnitude;
            }

            // The event peak is capped at the session ceiling, so it never shows beyond the
            // session envelope.
            brakingEvent.FrictionCirclePeakInCornerG = Math.Min(peakInCornerG, sessionFrictionCircleCeilingG);
            brakingEvent.FrictionCircleCeilingSessionG = sessionFrictionCircleCeilingG;
            brakingEvent.LatPeakInCornerG = Math.Abs(brakingEvent.LatAccMaxSigned);
            brakingEvent.LatCeilingSessionG = sessionLatMagnitudeCeilingG;

            // Reference lines are drawn negative because braking is negative on the longitudinal
            // chart.
            var sessionPeakGDisplayValue = -Math.Abs(sessionPeakGMagnitude) * accMultiplier;
            var lapBrakingPeakDisplayValue = -Math.Abs(lapBrakingPeakLongAcc) * accMultiplier;
            var cornerPeakDisplayValue = -Math.Abs(cornerPeakGSigned) * accMultiplier;
            // Two-point horizontal lines spanning the braking chart's x range.
            brakingEvent.PeakGSessionLine = new List<Point>(2)
            {
                new(brakeGraphStart, sessionPeakGDisplayValue),
                new(brakeGraphEnd, sessionPeakGDisplayValue)
            };
            brakingEvent.PeakGLapLine = new List<Point>(2)
            {
                new(brakeGraphStart, lapBrakingPeakDisplayValue),
                new(brakeGraphEnd, lapBrakingPeakDisplayValue)
            };
            brakingEvent.PeakGCornerLine = new List<Point>(2)
            {
                new(brakeGraphStart, cornerPeakDisplayValue),
                new(brakeGraphEnd, cornerPeakDisplayValue)
            };

            // A positive configured target is used as given; otherwise the lap's own reference
            // peak becomes the target.
            var hasSessionTarget = iGeneralSettingsModel.CoachBrakingForceTarget > 0;
            var brakingTargetMagnitude = hasSessionTarget ? iGeneralSettingsModel.CoachBrakingForceTarget : rawPeakLongAcc;
            // Only a shortfall counts, so braking beyond the target scores 100; a target of 1.2
            // against an average of 0.9 gives a loss of 0.3 and a score of 75.
            var combinedLoss = Math.Max(0, brakingTargetMagnitude - rawCombinedAcc);
            var brakingForce = brakingTargetMagnitude > 0
                ? (int)Math.Abs(100 - (combinedLoss / brakingTargetMagnitude * 100))
                : 0;

            var rawPeakGMagnitude = Math.Abs(brakingEvent.LongAccMax);
            // For events with a braking zone, the fallback scores against the corner's session
            // peak instead when the band peak or the corner peak is under 0.5 g, or when average
            // lateral g while braking exceeds 0.4.
            var usedCornerSeverityFallback = !brakingEvent.NoBrakingZone
                && (rawPeakGMagnitude < 0.5
                    || Math.Abs(cornerPeakGSigned) < 0.5
                    || Math.Abs(brakingEvent.BrakingLatAccAvg) > 0.4);
            if (usedCornerSeverityFallback)
            {
                var referenceMagnitude = Math.Abs(cornerPeakGSigned);
                var fallbackCombinedLoss = Math.Max(0, referenceMagnitude - rawCombinedAcc);
                // Fallback score against the corner peak; a peak of 0.6 against an average of 0.45
                // gives 75, and a zero reference gives 100.
                brakingForce = referenceMagnitude > 0
                    ? (int)Math.Abs(100 - (fallbackCombinedLoss / referenceMagnitude * 100))
                    : 100;
            }
            // The displayed target stays the configured or lap target even when the fallback set
            // the score.
            var targetAccValue = brakingTargetMagnitude * accMultiplier;
            var targetAccValueText = targetAccValue.ToString(displayFormat);
            brakingEvent.BrakingGripValue = brakingForce;
            brakingEvent.BrakingForceTargetValue = Math.Round(brakingTargetMagnitude * accMultiplier, iGeneralSettingsModel.DecimalPlaces);
            // Target drawn negative on the braking chart, like the peak lines.
            var trackLongAccTarget = -brakingTargetMagnitude * accMultiplier;
            brakingEvent.BrakingTargetLongAcc = trackLongAccTarget;
            brakingEvent.LongAccsTarget = new List<Point>(2)
            {
                new(brakeGraphStart, trackLongAccTarget),
                new(brakeGraphEnd, trackLongAccTarget)
            };
            // The braking axis minimum is lowered to include the target and the session and corner
            // peak lines, so all of them stay visible.
            brakingEvent.LongAccYMin = Math.Floor(Math.Min(brakingEvent.LongAccYMin,
                Math.Min(trackLongAccTarget, Math.Min(sessionPeakGDisplayValue, cornerPeakDisplayValue))) * 10) / 10;
            // Vertical cursor at turn-in spanning the full axis; built after the axis changes so
            // it reaches the new minimum.
            brakingEvent.LongAccsCursor = new List<Point>(2)
            {
                new(brakeAnchorX, brakingEvent.LongAccYMin),
                new(brakeAnchorX, brakingEvent.LongAccYMax)
            };
            brakingEvent.ComboGsCursor = new List<Point>(2)
            {
                new(corneringAnchorX, brakingEvent.ComboGYMin),
                new(corneringAnchorX, brakingEvent.ComboGYMax)
            };
            brakingEvent.BrakingForceTarget =
                string.Format(Resources.CoachTarget, targetAccValueText, accLabel);
            brakingEvent.GripTargetDisplay = $"{targetAccValueText} {accLabel}";
            brakingEvent.GripTargetG = brakingTargetMagnitude;
            // Under the fallback the force flag is always true; otherwise a score of 90 or more is
            // good.
            brakingEvent.BrakingForceGood = usedCornerSeverityFallback || brakingForce >= 90;
            brakingEvent.BrakingConsistencyValue = consistency;
            brakingEvent.BrakingConsistencyTargetValue = iGeneralSettingsModel.CoachBrakingConsistencyTarget;
            brakingEvent.BrakingConsistencyTarget =
                string.Format(Resources.CoachTargetPercent, (int)iGeneralSettingsModel.CoachBrakingConsistencyTarget);
            // The consistency target is truncated to an integer before comparing; the fallback
            // again forces true.
            brakingEvent.BrakingConsistencyGood =
                usedCornerSeverityFallback || consistency >= (int)iGeneralSettingsModel.CoachBrakingConsistencyTarget;
            // No-braking events get null braking flags, which GetSeverity turns into Amber unless
            // another flag is false.
            if (brakingEvent.NoBrakingZone)
            {
                brakingEvent.BrakingForceGood = null;
                brakingEvent.BrakingConsistencyGood = null;
                brakingEvent.BrakingForceFeedback = Resources.CoachNoBrakingZone;
                brakingEvent.BrakingForceDescription = Resources.CoachNoBrakingZoneDescription;
                brakingEvent.BrakingConsistencyFeedback = Resources.CoachNoBrakingZone;
                brakingEvent.BrakingConsistencyDescription = Resources.CoachNoBrakingZoneDescription;
                brakingEvent.BrakingSummary = Resources.CoachNoBrakingZoneDescription;
                brakingEvent.BrakingTips = [];
            }
            else
            {
                brakingEvent.BrakingForceFeedback =
                    brakingEvent.BrakingForceGood == true ? Resources.CoachOnTarget : Resources.CoachReviewBraking;
                // The manual or automatic description is chosen by whether a target is configured;
                // both take force, target, score and unit.
                var dynamicTarget =
                    string.Format(hasSessionTarget
                        ? Resources.CoachBrakingForceDescriptionManual
                        : Resources.CoachBrakingForceDescription, braking_forceValueText, targetAccValueText, brakingForce,
                        accLabel);

                brakingEvent.BrakingForceDescription = dynamicTarget;

                brakingEvent.BrakingForceDescription2 = string.Format(Resources.CoachBrakingForceDescription2, braking_forceValueText, targetAccValueText, brakingForce,
                        accLabel);
                brakingEvent.BrakingConsistencyFeedback =
                    brakingEvent.BrakingConsistencyGood == true ? Resources.CoachOnTarget : Resources.CoachReviewBraking;

                // The band peak magnitude is shown alongside the consistency percentage.
                var consistency_maxLatValue = rawSessionPeakLongAcc * accMultiplier;
                var consistency_maxLatValueText = consistency_maxLatValue.ToString(displayFormat);
                brakingEvent.BrakingConsistencyDescription =
                    string.Format(
                        brakingEvent.BrakingConsistencyGood == true
                            ? Resources.CoachConsistencyGood
                            : Resources.CoachConsistencyBad,
                        consistency, braking_forceValueText, consistency_maxLatValueText, accLabel);

                // The summary shows the band peak as a negative value.
                var consistency_peakAcc = -rawSessionPeakLongAcc * accMultiplier;
                var consistency_peakAccText = consistency_peakAcc.ToString(displayFormat);
                brakingEvent.BrakingSummary = string.Format(Resources.CoachBrakingSummary, consistency_peakAccText, consistency, accLabel);

                var brakingTips = new List<string>();
                // The brake-later tip is left out under the fallback, where the force flag is
                // forced true anyway.
                if (!usedCornerSeverityFallback && brakingEvent.BrakingForceGood != true)
                    brakingTips.Add(Resources.CoachTipBrakeLater);
                // The consistency tip appears whenever the flag is not true.
                if (brakingEvent.BrakingConsistencyGood != true)
                    brakingTips.Add(Resources.CoachTipBrakeConsistently);
                brakingEvent.BrakingTips = brakingTips;
            }

            // Turn in grip
            brakingEvent.TurnInForceValue = rawLat;
            // TurnInForceValue keeps raw lateral g, while the grip value is the 0–100 score.
            brakingEvent.TurnInGripValue = turnIn;
            brakingEvent.TurnInForceTargetValue = iGeneralSettingsModel.CoachTurnInGripTarget;
            brakingEvent.TurnInForceTarget = string.Format(Resources.CoachTargetPercent, (int)iGeneralSettingsModel.CoachTurnInGripTarget);
            // With no braking, turn-in is good when peak lateral exceeds 0.1 g and null otherwise,
            // so a weak corner shows Amber rather than Red.
            if (brakingEvent.NoBrakingZone)
            {
                brakingEvent.TurnInForceGood = rawLat > 0.1 ? true : null;
                brakingEvent.TurnInForceFeedback = rawLat > 0.1 ? Resources.CoachOnTarget : Resources.CoachReviewSteering;
                brakingEvent.TurnInForceDescription = string.Format(Resources.CoachNoBrakingTurnInDescription, turnInAccValueText, accLabel);
            }
            else
            {
                // With braking, the score is compared against the truncated configured turn-in
                // target.
                brakingEvent.TurnInForceGood = turnIn >= (int)iGeneralSettingsModel.CoachTurnInGripTarget;
                brakingEvent.TurnInForceFeedback =
                    brakingEvent.TurnInForceGood == true ? Resources.CoachOnTarget : Resources.CoachReviewSteering;
                brakingEvent.TurnInForceDescription =
                    string.Format(Resources.CoachTurnInForceDescription, turnInAccValueText, turnIn, accLabel);
            }

            // The summary text is built the same way for both kinds of event.
            brakingEvent.TurnInSummary =
                string.Format(Resources.CoachTurnInSummary, turnInAccValueText, turnIn, accLabel);

            var turnInTips = new List<string>();
            // Tips appear when turn-in is not good, including the null case; the trail-braking tip
            // needs a braking zone.
            if (brakingEvent.TurnInForceGood != true)
            {
                turnInTips.Add(Resources.CoachTipCheckSpeed);
                if (!brakingEvent.NoBrakingZone)
                    turnInTips.Add(Resources.CoachTipCheckTrailBraking);
            }

            brakingEvent.TurnInTips = turnInTips;

            // The combined-g target is drawn at the positive braking target in display units,
            // across the cornering chart's x range.
            var individualCornerTarget = brakingTargetMagnitude * accMultiplier;
            var targetArrowStart = new Point(cornerGraphStart, individualCornerTarget);
            var targetArrowEnd = new Point(cornerGraphEnd, individualCornerTarget);
            brakingEvent.ComboGsTarget = new List<Point> { targetArrowStart, targetArrowEnd };

            // Adjust Y axis - ensure target is visible
            var maxValue = individualCornerTarget;
            // The combined-g axis maximum rises to include the target and is rounded up to 0.1.
            brakingEvent.ComboGYMax = Math.Ceiling(Math.Max(brakingEvent.ComboGYMax, maxValue) * 10) / 10;

            // Calculate tick intervals based on data range
            brakingEvent.LongAccYTickInterval = TickInterval(brakingEvent.LongAccYMax - brakingEvent.LongAccYMin);
            // Tick intervals give two divisions across each axis range; see TickInterval.
            brakingEvent.ComboGYTickInterval = TickInterval(brakingEvent.ComboGYMax - brakingEvent.ComboGYMin);
        }

        // Severities are refreshed before the view-model check, so background refreshes with
        // updateViewModel false still update them.
        UpdateCornerSeverities(result.BrakingEvents);
        // The key is stored after a full run, so GetCornerSeverities knows these severities match
        // the current inputs.
        lastSeverityKey = BuildSeverityKey(iSessionModel, iLapModel, iGeneralSettingsModel);

        // Background runs stop here, leaving the view model and overlays untouched.
        if (!updateViewModel)
            return;

        // Reference overlays are built only when a reference lap exists, differs from the analysed
        // lap by key and has a known session.
        var iSessionService = IServiceHelper.GetService<ISessionService>();
        var (refLapModel, refLapViewModel) = iSessionService.GetReferenceLapModelAndViewModel();
        if (refLapModel != null && refLapModel.Key != iLapModel.Key)
        {
            var refSessionModel = iSessionService.GetSessionModelForLapKey(refLapModel.Key);
            if (refSessionModel != null)
                ApplyReferenceLap(result.BrakingEvents, iLapModel, refSessionModel, refLapModel, corners,
                    accMultiplier);
        }

        // The view model receives the display-smoothed whole-lap series, not the detection series.
        var iInsightsViewModel = IServiceHelper.GetService<IInsightsViewModel>();
        iInsightsViewModel.CurrentSession = iSessionModel;
        iInsightsViewModel.MaxInLapLongAcc = result.MaxInLapLongAcc;
        iInsightsViewModel.LapLongAccSmoothed = longAcc;
        iInsightsViewModel.LapLatAccSmoothed = latAcc;
        iInsightsViewModel.LapComboGSmoothed = comboG;
        // Same outline choice as used for naming: user layout first when non-empty.
        iInsightsViewModel.TrackOutline = iSessionsModel.UserDefinedCircuitLayoutSamples is { Count: > 0 }
                                              ? iSessionsModel.UserDefinedCircuitLayoutSamples
                                              : iSessionsModel.CurrentCircuit?.OutlineSamples;
        iInsightsViewModel.ShowCornerMarkers = iGeneralSettingsModel.ShowCornerMarkers;
        // Without a reference lap view model the overlay colour defaults to white.
        iInsightsViewModel.RefLapColor = refLapViewModel != null
                                             ? refLapViewModel.DisplayColour
                                             : Colors.White;
        iInsightsViewModel.BrakingForceTitle = Resources.CoachBrakingForceTitle;

        // Axis title follows the same graph mode used for the x values.
        iInsightsViewModel.ChartXAxisTitle = graphMode switch
        {
            GraphMode.Distance => Resources.GraphMode_Distance,
            GraphMode.Time => Resources.GraphMode_Time,
            _ => Resources.GraphMode_Position
        };

        iInsightsViewModel.LongAccAxisTitle = string.Format(Resources.CoachLongAccAxisTitle, accLabel);
        iInsightsViewModel.CombinedGAxisTitle = string.Format(Resources.CoachCombinedGAxisTitle, accLabel);

        // All-sessions mode lists each session's whole-session lap view model, skipping nulls;
        // otherwise the selected laps.
        var availableLaps = iGeneralSettingsModel.SessionMode == SessionMode.All
            ? IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels
                .Select(s => s.WholeSessionViewModel).Where(v => v != null).Cast<ILapViewModel>().ToList()
            : iSessionService.GetAllSelectedLapModelsAndLapViewModels().Item2;

        iInsightsViewModel.AvailableLaps = availableLaps;
        // Null when the analysed lap is not among the available laps.
        var selectedLap = availableLaps.FirstOrDefault(lv => lv.Key == iLapModel.Key);
        iInsightsViewModel.BrakingEvents = result.BrakingEvents;
        iInsightsViewModel.SelectedLap = selectedLap;

        // Friction-circle scale grows from 1.0 in 0.5 steps while the ceiling is more than 0.25
        // above it; a ceiling of 1.3 gives 1.5, one of 1.2 stays at 1.0.
        var frictionCircleMaxG = 1.0;
        while (sessionFrictionCircleCeilingG > frictionCircleMaxG + 0.25)
            frictionCircleMaxG += 0.5;
        iInsightsViewModel.SessionFrictionCircleMaxG = frictionCircleMaxG;
        // The session hull drops points beyond this scale.
        iInsightsViewModel.SessionFrictionCircleHull = BuildSessionHull(iSessionModel, generateInsightsSmoothingSamples, frictionCircleMaxG);
        iInsightsViewModel.AccelerationUnitMultiplier = accMultiplier;

        // The message carries the target corner name so the view can open at that corner.
        if (showView)
            IServiceHelper.Send(RequestShow2dInsightsMessage.Create(targetCornerName));
    }

    /// <summary>
    /// Does nothing when there is no current session or lap.
    /// </summary>
    public void OpenInsightsAtCorner(string cornerName)
    {
        var (iSessionModel, iLapModel) = GetCurrentSessionAndLap();
        if (iSessionModel == null || iLapModel == null)
            return;

        GenerateInsights(iSessionModel, iLapModel, showView: true, targetCornerName: cornerName);
    }

    /// <summary>
    /// Returns the cached map, regenerating it first when the current key differs from the stored
    /// one; failures are logged and the last map is still returned.
    /// </summary>
    public IReadOnlyDictionary<string, CornerInsightSeverity> GetCornerSeverities()
    {
        try
        {
            var (iSessionModel, iLapModel) = GetCurrentSessionAndLap();
            if (iSessionModel == null || iLapModel == null)
                return cornerSeverities;

            var settings = IServiceHelper.GetService<IGeneralSettingsModel>();
            var key = BuildSeverityKey(iSessionModel, iLapModel, settings);
            // Regeneration skips the view and the view model, refreshing only severities and the
            // key.
            if (!string.Equals(key, lastSeverityKey, StringComparison.Ordinal))
                GenerateInsights(iSessionModel, iLapModel, showView: false, updateViewModel: false);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogMessage($"GetCornerSeverities failed: {exception.Message}");
        }

        return cornerSeverities;
    }

    /// <summary>
    /// All-sessions mode uses the first session and its whole-session lap. Otherwise the reference
    /// lap is used when it is among the selected laps, else the first selected lap, else the
    /// reference lap; with no reference lap both are null.
    /// </summary>
    private (ISessionModel? SessionModel, ILapModel? LapModel) GetCurrentSessionAndLap()
    {
        var settings = IServiceHelper.GetService<IGeneralSettingsModel>();
        if (settings.SessionMode == SessionMode.All)
        {
            var session = IServiceHelper.GetService<ISessionsModel>().SessionModels.FirstOrDefault();
            return (session, session?.WholeSessionModel);
        }

        var sessionService = IServiceHelper.GetService<ISessionService>();
        var referenceLap = sessionService.GetReferenceLapModelAndViewModel().Item1;
        if (referenceLap == null)
            return (null, null);

        // Tuple item 1 holds the lap models.
        var lapModels = sessionService.GetAllSelectedLapModelsAndLapViewModels().Item1;
        var lapModel = lapModels.Any(l => l.Key == referenceLap.Key)
            ? referenceLap
            : lapModels.FirstOrDefault() ?? referenceLap;
        return (sessionService.GetSessionModelForLapKey(lapModel.Key), lapModel);
    }

    /// <summary>
    /// The key joins lap key, lap count and the three coaching targets, so changing any of them
    /// forces regeneration; units and smoothing settings are not part of it.
    /// </summary>
    private static string BuildSeverityKey(ISessionModel session, ILapModel lap, IGeneralSettingsModel settings)
    {
        var lapKey = lap.IsWholeSession() && session.LapModels.Count > 0
            ? session.LapModels.First().Key
            : lap.Key;
        return string.Join('|', lapKey, session.LapModels.Count,
            settings.CoachBrakingForceTarget, settings.CoachBrakingConsistencyTarget, settings.CoachTurnInGripTarget);
    }

    /// <summary>
    /// One corner name can appear on several events, so the worst severity wins; events without a
    /// name are skipped.
    /// </summary>
    private void UpdateCornerSeverities(List<BrakingEvent> brakingEvents)
    {
        cornerSeverities.Clear();
        foreach (var ev in brakingEvents)
        {
            if (string.IsNullOrEmpty(ev.CornerName))
                continue;
            var severity = GetSeverity(ev);
            // A new severity replaces an existing one only when its enum value is greater.
            if (!cornerSeverities.TryGetValue(ev.CornerName, out var existing) || severity > existing)
                cornerSeverities[ev.CornerName] = severity;
        }
    }

    /// <summary>
    /// Any false flag gives Red, checked first so it beats a null elsewhere; otherwise any null
    /// flag gives Amber; all true gives None.
    /// </summary>
    private static CornerInsightSeverity GetSeverity(BrakingEvent ev)
    {
        if (ev.BrakingForceGood == false || ev.BrakingConsistencyGood == false || ev.TurnInForceGood == false)
            return CornerInsightSeverity.Red;

        if (ev.BrakingForceGood is null || ev.BrakingConsistencyGood is null || ev.TurnInForceGood is null)
            return CornerInsightSeverity.Amber;

        return CornerInsightSeverity.None;
    }

    /// <summary>
    /// Polar envelope: every plausible smoothed (lateral, longitudinal) point from all laps updates
    /// the largest radius in its half-degree sector; empty sectors are interpolated from their
    /// nearest filled neighbours, the ring is Gaussian-smoothed with wrap-around, and each sector
    /// becomes one Cartesian point.
    /// </summary>
    private static List<Point> BuildAlphaShapeHull(ISessionModel iSessionModel, int accSmoothWindow,
        double maxPlausibleRadius)
    {
        // Outer boundary of observed points
        const int sectors = 720;
        // 720 sectors give 0.5 degrees each.
        const double sectorWidthDegrees = 360.0 / sectors;

        // Zero marks a sector with no observed point.
        var ceilingMaxRadius = new double[sectors];
        foreach (var iLapModel in iSessionModel.LapModels)
        {
            if (iLapModel.SampleModels.Count == 0)
                continue;

            var longAcc = iLapModel.SampleModels.GetChannelValues(LongitudinalAccelerationChannel);
            var latAcc = iLapModel.SampleModels.GetChannelValues(LateralAccelerationChannel);
            if (longAcc.Count == 0 || latAcc.Count == 0)
                continue;

            var longAccSmoothed = Maths.WindowSmooth(longAcc, accSmoothWindow);
            var latAccSmoothed = Maths.WindowSmooth(latAcc, accSmoothWindow);
            var useCount = Math.Min(longAccSmoothed.Count, latAccSmoothed.Count);
            for (var i = 0; i < useCount; i++)
            {
                double lat = latAccSmoothed[i];
                double lon = longAccSmoothed[i];
                if (!IsPlausibleG(lat, lon))
                    continue;

                var radius = Math.Sqrt(lat * lat + lon * lon);
                // Zero radius has no direction and radii beyond the scale are excluded.
                if (radius <= 0 || radius > maxPlausibleRadius)
                    continue;
                // Angle measured from the lateral axis towards longitudinal and moved to 0–360;
                // (0, -1) gives -90, then 270, then sector 540.
                var angleDeg = Math.Atan2(lon, lat) * 180.0 / Math.PI;
                if (angleDeg < 0)
                    angleDeg += 360.0;
                // The modulo keeps an angle of exactly 360 in range.
                var sector = (int)(angleDeg / sectorWidthDegrees) % sectors;
                if (radius > ceilingMaxRadius[sector])
                    ceilingMaxRadius[sector] = radius;
            }
        }

        // Fills empty sectors from the nearest filled ones on each side.
        for (var sector = 0; sector < sectors; sector++)
        {
            if (ceilingMaxRadius[sector] > 0)
                continue;

            var (prevDistance, prevRadius) = FindNearestFilledSector(ceilingMaxRadius, sector, -1, sectors);
            var (nextDistance, nextRadius) = FindNearestFilledSector(ceilingMaxRadius, sector, 1, sectors);

            // Weights each side by the other side's distance; a neighbour 2 sectors back at 1.0
            // and one 6 ahead at 1.4 give 1.0 × 6/8 + 1.4 × 2/8 = 1.1.
            if (prevDistance > 0 && nextDistance > 0)
            {
                var totalDistance = prevDistance + nextDistance;
                ceilingMaxRadius[sector] = prevRadius * nextDistance / totalDistance + nextRadius * prevDistance / totalDistance;
            }
            else if (prevDistance > 0)
            {
                ceilingMaxRadius[sector] = prevRadius;
            }
            else if (nextDistance > 0)
            {
                ceilingMaxRadius[sector] = nextRadius;
            }
        }

        // Sigma of 30 sectors is 15 degrees; the kernel reaches three sigmas, 90 sectors, each
        // way.
        var declutterKernelSigma = 30.0;
        var declutterKernelRadius = (int)Math.Ceiling(declutterKernelSigma * 3.0);
        var smoothedCeiling = new double[sectors];
        for (var sector = 0; sector < sectors; sector++)
        {
            double weightSum = 0;
            double valueSum = 0;
            for (var offset = -declutterKernelRadius; offset <= declutterKernelRadius; offset++)
            {
                // Gaussian weight for this offset; weights are normalised by their sum afterwards.
                var weight = Math.Exp(-0.5 * (offset / declutterKernelSigma) * (offset / declutterKernelSigma));
                // C# remainder keeps the sign of its left operand, so negative offsets are wrapped
                // by adding the sector count.
                var wrapped = (sector + offset) % sectors;
                if (wrapped < 0)
                    wrapped += sectors;
                valueSum += ceilingMaxRadius[wrapped] * weight;
                weightSum += weight;
            }

            smoothedCeiling[sector] = valueSum / weightSum;
        }

        // Emit Cartesian (X = lateral, Y = longitudinal) points for the chart.
        var rawHull = new List<Point>(sectors);
        // X is lateral and Y longitudinal, at each sector's start angle.
        for (var sector = 0; sector < sectors; sector++)
        {
            var angleRad = sector * sectorWidthDegrees * (Math.PI / 180.0);
            var radius = smoothedCeiling[sector];
            rawHull.Add(new Point(radius * Math.Cos(angleRad), radius * Math.Sin(angleRad)));
        }

        return rawHull;
    }

    /// <summary>
    /// Walks up to half the ring in one direction and returns the first filled sector's distance
    /// and radius; (0, 0) means none, since real distances start at 1.
    /// </summary>
    private static (int Distance, double Radius) FindNearestFilledSector(double[] maxRadius, int origin, int step,
        int sectorCount)
    {
        for (var distance = 1; distance <= sectorCount / 2; distance++)
        {
            var sector = (origin + step * distance) % sectorCount;
            if (sector < 0)
                sector += sectorCount;
            if (maxRadius[sector] > 0)
                return (distance, maxRadius[sector]);
        }

        return (0, 0);
    }

    /// <summary>
    /// Reads the algorithm from settings; any value other than AlphaShape uses the occupancy hull
    /// with the configured cell size and dilation.
    /// </summary>
    private static List<Point> BuildSessionHull(ISessionModel iSessionModel, int accSmoothWindow,
        double maxPlausibleRadius)
    {
        var settings = IServiceHelper.GetService<IGeneralSettingsModel>();
        return settings.SessionHullAlgorithm switch
        {
            SessionHullAlgorithm.Cardioid => BuildAlphaShapeHull(iSessionModel, accSmoothWindow, maxPlausibleRadius),
            _ => BuildOccupancyHull(iSessionModel, accSmoothWindow, settings.SessionHullCellSize,
                settings.SessionHullDilateRadius, maxPlausibleRadius)
        };
    }

    /// <summary>
    /// Regenerate only the session-wide friction-circle hull from <see cref="IGeneralSettingsModel"/>.
    /// </summary>
    public void RegenerateSessionHull(ISessionModel iSessionModel)
    {
        // A session with no laps leaves the current hull unchanged.
        if (iSessionModel.LapModels.Count == 0)
            return;

        // Smoothing samples follow the session's sample rate, as in the full run.
        var generateInsightsSmoothingSamples = GetSmoothingSamples(
            IServiceHelper.GetService<IGeneralSettingsModel>(), iSessionModel.SampleRate);
        var viewModel = IServiceHelper.GetService<IInsightsViewModel>();
        // Reuses the scale from the last GenerateInsights run, falling back to 6 when none is set.
        var maxPlausibleRadius = viewModel.SessionFrictionCircleMaxG > 0
            ? viewModel.SessionFrictionCircleMaxG
            : 6.0;
        viewModel.SessionFrictionCircleHull =
            BuildSessionHull(iSessionModel, generateInsightsSmoothingSamples, maxPlausibleRadius);
    }

    /// <summary>
    /// Needs at least three plausible points; fewer return an empty list.
    /// </summary>
    private static List<Point> BuildOccupancyHull(ISessionModel iSessionModel, int accSmoothWindow,
        double cellSize, int dilateRadius, double maxPlausibleRadius)
    {
        // Convex hull (Andrew monotone chain) of the observed points, smoothed by three corner-cut passes.
        // Hull points outside the dilated occupancy raster are pulled towards the centroid until they
        // reach an occupied cell, then one final corner-cut pass is applied.
        var points = new List<Point>();
        // Same gathering as the alpha-shape hull: smoothed per-lap channels, plausible points
        // within the scale.
        foreach (var iLapModel in iSessionModel.LapModels)
        {
            if (iLapModel.SampleModels.Count == 0)
                continue;

            var longAcc = iLapModel.SampleModels.GetChannelValues(LongitudinalAccelerationChannel);
            var latAcc = iLapModel.SampleModels.GetChannelValues(LateralAccelerationChannel);
            if (longAcc.Count == 0 || latAcc.Count == 0)
                continue;

            var longAccSmoothed = Maths.WindowSmooth(longAcc, accSmoothWindow);
            var latAccSmoothed = Maths.WindowSmooth(latAcc, accSmoothWindow);
            var useCount = Math.Min(longAccSmoothed.Count, latAccSmoothed.Count);
            for (var i = 0; i < useCount; i++)
            {
                double lat = latAccSmoothed[i];
                double lon = longAccSmoothed[i];
                if (!IsPlausibleG(lat, lon))
                    continue;
                if (lat * lat + lon * lon > maxPlausibleRadius * maxPlausibleRadius)
                    continue;
                points.Add(new Point(lat, lon));
            }
        }

        if (points.Count < 3)
            return new List<Point>();

        // The monotone chain needs points sorted by X, then Y.
        var sortedForHull = points
            .OrderBy(p => p.X)
            .ThenBy(p => p.Y)
            .ToList();

        var lower = new List<Point>();
        foreach (var hullPoint in sortedForHull)
        {
            // A non-positive cross product means a clockwise turn or a straight line, so that
            // point is popped; collinear points are dropped and the hull runs counter-clockwise.
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], hullPoint) <= 0)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(hullPoint);
        }

        var upper = new List<Point>();
        for (var i = sortedForHull.Count - 1; i >= 0; i--)
        {
            var hullPoint = sortedForHull[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], hullPoint) <= 0)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(hullPoint);
        }

        // Each chain's last point repeats the other chain's first, so both are dropped before
        // joining.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);

        var rawHull = lower.Concat(upper).ToList();
        // Fewer than three hull points cannot form a polygon, so smoothing and raster steps are
        // skipped.
        if (rawHull.Count < 3)
            return rawHull;

        // Three corner-cut passes multiply the vertex count by eight.
        for (var iteration = 0; iteration < 3; iteration++)
            rawHull = CornerCut(rawHull);

        // Fallbacks: cell size 0.05 when not positive, no dilation when negative.
        if (cellSize <= 0)
            cellSize = 0.05;
        if (dilateRadius < 0)
            dilateRadius = 0;
        // Bounds are padded by four cell widths on each side, so dilated cells near the extreme
        // points still lie inside the raster.
        const double boundsPadMeters = 4.0;
        var minX = points.Min(p => p.X) - cellSize * boundsPadMeters;
        var maxX = points.Max(p => p.X) + cellSize * boundsPadMeters;
        var minY = points.Min(p => p.Y) - cellSize * boundsPadMeters;
        var maxY = points.Max(p => p.Y) + cellSize * boundsPadMeters;
        // For example an X range of 2.0 plus 0.4 of padding with 0.05 cells gives 48 columns.
        var cols = (int)Math.Ceiling((maxX - minX) / cellSize);
        var rows = (int)Math.Ceiling((maxY - minY) / cellSize);
        if (cols < 1 || rows < 1)
            return rawHull;

        // Counts of raw points per cell.
        var rasterCounts = new int[cols, rows];
        foreach (var point in points)
        {
            var col = (int)((point.X - minX) / cellSize);
            var row = (int)((point.Y - minY) / cellSize);
            if (col < 0 || col >= cols || row < 0 || row >= rows)
                continue;
            rasterCounts[col, row]++;
        }

        // Dilation marks every cell within dilateRadius cells, in a square, of an occupied cell;
        // radius 0 marks only occupied cells.
        var dilated = new bool[cols, rows];
        for (var col = 0; col < cols; col++)
        {
            for (var row = 0; row < rows; row++)
            {
                if (rasterCounts[col, row] < 1)
                    continue;

                for (var dc = -dilateRadius; dc <= dilateRadius; dc++)
                {
                    for (var dr = -dilateRadius; dr <= dilateRadius; dr++)
                    {
                        var wrapCol = col + dc;
                        var wrapRow = row + dr;
                        if (wrapCol < 0 || wrapCol >= cols || wrapRow < 0 || wrapRow >= rows)
                            continue;
                        dilated[wrapCol, wrapRow] = true;
                    }
                }
            }
        }

        // Centroid of all points, the target for pulling hull vertices inwards.
        var balance = new Point(
            points.Average(p => p.X),
            points.Average(p => p.Y));

        // Steps of half a cell along the pull, so no cell on the line is skipped.
        var hullMargin = cellSize / 2.0;

        var covered = new List<Point>(rawHull.Count);
        // Vertices on a dilated cell are kept; others move towards the centroid until they hit
        // one, or become the centroid if they never do.
        foreach (var hullPoint in rawHull)
        {
            if (IsCellOccupied(hullPoint, minX, minY, cellSize, cols, rows, dilated))
            {
                covered.Add(hullPoint);
                continue;
            }

            var deltaX = balance.X - hullPoint.X;
            var deltaY = balance.Y - hullPoint.Y;
            var segmentLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // A vertex on the centroid cannot move, so the centroid is used directly.
            if (segmentLength < 1e-9)
            {
                covered.Add(balance);
                continue;
            }

            // For example a distance of 1.0 with 0.05 cells uses 0.025 steps, 40 of them.
            var steps = (int)Math.Ceiling(segmentLength / hullMargin);
            var stepX = deltaX / steps;
            var stepY = deltaY / steps;
            var anchored = false;
            var candidate = hullPoint;
            for (var step = 1; step <= steps; step++)
            {
                candidate = new Point(
                    hullPoint.X + stepX * step,
                    hullPoint.Y + stepY * step);
                if (IsCellOccupied(candidate, minX, minY, cellSize, cols, rows, dilated))
                {
                    anchored = true;
                    break;
                }
            }

            covered.Add(anchored ? candidate : balance);
        }

        // A last corner-cut pass smooths the steps left by pulling.
        return CornerCut(covered);
    }

    /// <summary>
    /// Z component of (a − o) × (b − o); positive for a counter-clockwise turn at a.
    /// </summary>
    private static double Cross(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Treats the polygon as closed, so the last vertex pairs with the first.
    /// </summary>
    private static List<Point> CornerCut(List<Point> polygon)
    {
        // Chaikin / corner-cutting subdivision (https://en.wikipedia.org/wiki/Corner_cutting).
        var polygonCount = polygon.Count;
        // Polygons under three points are returned unchanged.
        if (polygonCount < 3)
            return polygon;

        var smoothed = new List<Point>(polygonCount * 2);
        for (var i = 0; i < polygonCount; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygonCount];
            // Each edge becomes points at one and three quarters along it, doubling the count; the
            // edge (0,0) to (4,0) gives (1,0) and (3,0).
            smoothed.Add(new Point(current.X * 0.75 + next.X * 0.25, current.Y * 0.75 + next.Y * 0.25));
            smoothed.Add(new Point(current.X * 0.25 + next.X * 0.75, current.Y * 0.25 + next.Y * 0.75));
        }

        return smoothed;
    }

    /// <summary>
    /// Maps the point to a raster cell by truncating its offset from the raster origin; points
    /// outside the raster count as unoccupied.
    /// </summary>
    private static bool IsCellOccupied(
        Point point, double minX, double minY, double cellSize, int cols, int rows, bool[,] dilated)
    {
        var col = (int)((point.X - minX) / cellSize);
        var row = (int)((point.Y - minY) / cellSize);
        if (col < 0 || col >= cols || row < 0 || row >= rows)
            return false;

        return dilated[col, row];
    }

    /// <summary>
    /// Same window rule as Analyse's single-axis smoothing when the graph setting is off: 0.3 s
    /// times the rate, made odd and at least 3, so 25 Hz gives 7 | 1 = 7 and 100 Hz gives 31; when
    /// on, the graph setting is used as is.
    /// </summary>
    private static int GetSmoothingSamples(IGeneralSettingsModel settings, double sampleRate)
    {
        if (!settings.UseGraphSmoothingForCornerDetection)
            return Math.Max(3, (int)(SustainedAccWindow * sampleRate) | 1);
        return (int)settings.AccelerationSmoothing;
    }

    /// <summary>
    /// Half the range gives two divisions; a zero, negative or NaN range, which all fail the test,
    /// gives 0.2.
    /// </summary>
    private static double TickInterval(double range)
    {
        if (!(range > 0))
            return 0.2;
        return range / 2;
    }

    /// <summary>
    /// Notes keyed to an outline sample index take priority; otherwise a named note is used for a
    /// valid corner name. With several notes sharing an Id the first is used, and events with no
    /// match keep their current note.
    /// </summary>
    private static void ApplyCircuitNotes(List<BrakingEvent> brakingEvents, ISessionModel iSessionModel,
        HashSet<string> validCornerNames)
    {
        var circuitNotes = iSessionModel.CircuitNotes;
        // No notes means nothing to attach.
        if (circuitNotes == null || circuitNotes.Count <= 0)
            return;

        var namedNotesByCornerName = iSessionModel.CircuitNotes
            .Where(n => !string.IsNullOrEmpty(n.Id))
            .GroupBy(n => n.Id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Coordinate notes are keyed by outline sample index, the same index AssignCornerNames
        // stores in CornerSampleIndex.
        var coordNotesBySampleIndex = iSessionModel.CircuitNotes
            .Where(n => n.SampleIndex.HasValue)
            .ToDictionary(n => n.SampleIndex!.Value);

        foreach (var ev in brakingEvents)
        {
            CircuitNote? match;
            // Coordinate match first, then name match.
            if (ev.CornerSampleIndex is { } cornerSampleIdx &&
                coordNotesBySampleIndex.TryGetValue(cornerSampleIdx, out match))
                ev.Note = match.Text;
            else if (validCornerNames.Contains(ev.CornerName) &&
                     namedNotesByCornerName.TryGetValue(ev.CornerName, out match))
                ev.Note = match.Text;
        }
    }

    /// <summary>
    /// Events already named are skipped. With corner definitions, the nearest corner entry to the
    /// turn-in sample names the event; otherwise the name comes from the outline and its notes, and
    /// the outline index is kept for coordinate notes.
    /// </summary>
    private static void AssignCornerNames(List<BrakingEvent> brakingEvents,
        List<CornerDefinition> corners, ILapModel iLapModel, List<Point> cirOutline,
        List<CircuitNote> circuitNotes)
    {
        foreach (var brakingEvent in brakingEvents)
        {
            if (!string.IsNullOrEmpty(brakingEvent.CornerName))
                continue;
            if (corners is { Count: > 0 })
                brakingEvent.CornerName = FindNearestCornerName(corners, iLapModel, brakingEvent.TurnInPointIndex);
            else
            {
                // The outline index is stored so ApplyCircuitNotes and CommitEventNotesToSession
                // can match notes by position.
                var (cornerName, sampleIdx) = ResolveCornerFromOutline(iLapModel, brakingEvent.TurnInPointIndex, cirOutline, circuitNotes);
                brakingEvent.CornerName = cornerName;
                brakingEvent.CornerSampleIndex = sampleIdx;
                // Fallback entry position from cirOutline
                if (sampleIdx is { } idx && cirOutline is { Count: > 0 } && idx >= 0 && idx < cirOutline.Count)
                    brakingEvent.CornerEntryPosition = new Point(cirOutline[idx].X, -cirOutline[idx].Y);
            }
        }
    }

    /// <summary>
    /// Finds the outline point nearest the turn-in sample and takes the Id of a note at that
    /// outline index when not blank, else a turn label with the outline index. With no outline, the
    /// label uses the lap sample index and no outline index is returned.
    /// </summary>
    private static (string CornerName, int? SampleIndex) ResolveCornerFromOutline(ILapModel iLapModel, int sampleIndex, List<Point> cirOutline,
        List<CircuitNote> circuitNotes)
    {
        if (cirOutline == null || cirOutline.Count <= 0)
            return (string.Format(Resources.CoachTurnLabel, sampleIndex), null);

        var currentLat = iLapModel.SampleModels[sampleIndex].GetChannelValue(VBoxChannel.Latitude);
        var currentLon = iLapModel.SampleModels[sampleIndex].GetChannelValue(VBoxChannel.Longitude);
        var cirIdx = FindNearestOutlineIndex(cirOutline, currentLat, currentLon);

        if (!cirIdx.HasValue)
            return (string.Format(Resources.CoachTurnLabel, sampleIndex), null);

        // The first note with the same outline index wins.
        var corner = circuitNotes?.FirstOrDefault(n => n.SampleIndex == cirIdx.Value);
        var name = !string.IsNullOrWhiteSpace(corner?.Id)
            ? corner.Id
            : string.Format(Resources.CoachTurnLabel, cirIdx.Value);
        return (name, cirIdx);
    }

    /// <summary>
    /// Squared-distance search that compares latitude with the negated outline Y and longitude with
    /// X, the same convention AssignCornerNames uses when building entry positions; ties keep the
    /// earlier point, and null comes only from an empty outline.
    /// </summary>
    internal static int? FindNearestOutlineIndex(List<Point> cirOutline, double latMinutes, double lonMinutes)
    {
        if (cirOutline.Count == 0)
            return null;

        var bestIdx = 0;
        var bestSqDist = double.MaxValue;
        for (var j = 0; j < cirOutline.Count; j++)
        {
            var dlat = latMinutes - (-cirOutline[j].Y);
            var dlon = lonMinutes - cirOutline[j].X;
            var sqDist = dlat * dlat + dlon * dlon;
            if (sqDist >= bestSqDist)
                continue;
            bestSqDist = sqDist;
            bestIdx = j;
        }

        return bestIdx;
    }

    /// <summary>
    /// Writes each event's note back into the session's circuit notes. Coordinate notes are matched
    /// by outline sample index; name notes by Id, and only for valid corner names, other events
    /// being skipped. Label overrides are propagated once, after every event is handled.
    /// </summary>
    public void CommitEventNotesToSession(ISessionModel iSessionModel, IReadOnlyList<BrakingEvent> brakingEvents)
    {
        if (brakingEvents.Count == 0)
            return;
        var iSessionsModel = IServiceHelper.GetService<ISessionsModel>();
        // Same valid-name set as GenerateInsights, taken from the current circuit's named corners.
        var validCornerNames = new HashSet<string>(
            iSessionsModel.CurrentCircuit?.Corners?
                           .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                           .Select(c => c.Name) ?? [],
            StringComparer.Ordinal);

        foreach (var ev in brakingEvents)
        {
            // An event with an outline index is handled as a coordinate note.
            var isCoordNote = ev.CornerSampleIndex.HasValue;
            if (!isCoordNote && !validCornerNames.Contains(ev.CornerName))
                continue;

            // Index of the note to replace, or -1 when there is none.
            var existingIndex = isCoordNote
                ? iSessionModel.CircuitNotes.FindIndex(n => n.SampleIndex == ev.CornerSampleIndex)
                : iSessionModel.CircuitNotes.FindIndex(n => string.Equals(n.Id, ev.CornerName, StringComparison.Ordinal));

            // An empty note on a named corner removes the stored note unless that note has a label
            // latitude set; coordinate notes are written even when empty.
            if (!isCoordNote && string.IsNullOrEmpty(ev.Note) &&
                !(existingIndex >= 0 && iSessionModel.CircuitNotes[existingIndex].LabelLat.HasValue))
            {
                if (existingIndex >= 0)
                    iSessionModel.CircuitNotes.RemoveAt(existingIndex);
                continue;
            }

            if (existingIndex >= 0)
            {
                // A with-expression copies the existing note, so properties not listed here, such
                // as label positions, are kept.
                iSessionModel.CircuitNotes[existingIndex] = iSessionModel.CircuitNotes[existingIndex] with
                {
                    Id = ev.CornerName,
                    SampleIndex = ev.CornerSampleIndex,
                    EndpointLat = ev.CornerEntryPosition.Y,
                    EndpointLon = ev.CornerEntryPosition.X,
                    Text = ev.Note
                };
            }
            else
            {
                // Entry positions are (longitude, latitude), so Y fills the endpoint latitude and
                // X the longitude.
                iSessionModel.CircuitNotes.Add(new CircuitNote
                {
                    Id = ev.CornerName,
                    SampleIndex = ev.CornerSampleIndex,
                    EndpointLat = ev.CornerEntryPosition.Y,
                    EndpointLon = ev.CornerEntryPosition.X,
                    Text = ev.Note
                });
            }
        }
        IServiceHelper.GetService<ISessionService>().PropagateCircuitNoteLabelOverrides(iSessionModel);
    }

    /// <summary>
    /// Nearest corner by squared difference between the sample's position and each corner's entry
    /// point; MinBy keeps the first of equal distances, and no corners gives a turn label with the
    /// lap sample index.
    /// </summary>
    internal static string FindNearestCornerName(List<CornerDefinition> corners, ILapModel iLapModel, int sampleIndex)
    {
        if (corners == null || corners.Count <= 0)
            return string.Format(Resources.CoachTurnLabel, sampleIndex);

        var lat = iLapModel.SampleModels[sampleIndex].GetChannelValue(VBoxChannel.Latitude);
        var lon = iLapModel.SampleModels[sampleIndex].GetChannelValue(VBoxChannel.Longitude);
        return corners.MinBy(c =>
        {
            var dlat = lat - c.EntryLatMinutes;
            var dlon = lon - c.EntryLonMinutes;
            return dlat * dlat + dlon * dlon;
        })?.Name ?? string.Format(Resources.CoachTurnLabel, sampleIndex);
    }

    /// <summary>
    /// Builds reference overlays for each event. When the analysed lap has an alignment channel,
    /// each analysed sample maps to a reference sample and the overlay uses the analysed lap's x
    /// values. Otherwise the reference is cut around the same named corner with the same sample
    /// counts before and after turn-in, using the reference lap's own x values and giving no
    /// friction-circle overlay.
    /// </summary>
    private void ApplyReferenceLap(
        List<BrakingEvent> brakingEvents,
        ILapModel compareLapModel,
        ISessionModel refSessionModel,
        ILapModel refLapModel,
        List<CornerDefinition> corners,
        double accMultiplier)
    {
        var refLongAcc = refLapModel.SampleModels.GetChannelValues(LongitudinalAccelerationChannel);
        var refLatAcc = refLapModel.SampleModels.GetChannelValues(LateralAccelerationChannel);
        var refComboG = refLapModel.SampleModels.GetChannelValues(CombinedAccelerationChannel);

        // The reference lap is smoothed with its own session's rate, matching how the analysed lap
        // was smoothed for display.
        var generateInsightsSmoothingSamples = GetSmoothingSamples(IServiceHelper.GetService<IGeneralSettingsModel>(), refSessionModel.SampleRate);
        var smoothedRefLongAcc = Maths.WindowSmooth(refLongAcc, generateInsightsSmoothingSamples);
        var smoothedRefLatAcc = Maths.WindowSmooth(refLatAcc, generateInsightsSmoothingSamples);
        var smoothedRefComboG = Maths.WindowSmooth(refComboG, generateInsightsSmoothingSamples);

        var iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
        // A non-empty alignment channel selects the aligned path for every event.
        var alignmentChannel = compareLapModel.AlignmentChannel;
        var hasAlignment = alignmentChannel.Count > 0;

        foreach (var brakingEvent in brakingEvents)
        {
            if (hasAlignment)
            {
                brakingEvent.RefLapLongAccs = AlignReferenceValues(
                    brakingEvent.BrakeWindowStartIndex, brakingEvent.BrakeWindowEndIndex,
                    compareLapModel, alignmentChannel, smoothedRefLongAcc, accMultiplier, iGraphViewModel);
                brakingEvent.RefLapComboGs = AlignReferenceValues(
                    brakingEvent.CorneringWindowStartIndex, brakingEvent.CorneringWindowEndIndex,
                    compareLapModel, alignmentChannel, smoothedRefComboG, accMultiplier, iGraphViewModel);
                brakingEvent.RefLapFrictionCirclePoints = AlignReferenceFrictionCircle(
                    brakingEvent.CorneringWindowStartIndex, brakingEvent.CorneringWindowEndIndex,
                    compareLapModel, alignmentChannel, smoothedRefLatAcc, smoothedRefLongAcc);
            }
            else
            {
                var cornerIndex = -1;
                if (corners != null && corners.Count > 0)
                {
                    // Reference corners are found by name, so events named by turn label only
                    // never match here.
                    var corner = corners.FirstOrDefault(c => c.Name == brakingEvent.CornerName);
                    if (corner != null)
                        cornerIndex = FindCornerSampleIndex(refLapModel, corner);
                }

                if (cornerIndex >= 0)
                {
                    // Sample counts around turn-in; a braking window of 380–420 with turn-in at
                    // 410 gives 30 before and 10 after, so a reference corner at 500 gives a
                    // reference window of 470–510.
                    var brakingSampleCount = brakingEvent.TurnInPointIndex - brakingEvent.BrakeWindowStartIndex;
                    var tailCount = brakingEvent.BrakeWindowEndIndex - brakingEvent.TurnInPointIndex;
                    var cornerSampleCount = brakingEvent.TurnInPointIndex - brakingEvent.CorneringWindowStartIndex;
                    var cornerTailCount = brakingEvent.CorneringWindowEndIndex - brakingEvent.TurnInPointIndex;

                    var refStart = Math.Max(0, cornerIndex - brakingSampleCount);
                    var refEnd = Math.Min(smoothedRefLongAcc.Count, cornerIndex + tailCount);

                    var refCornerStart = Math.Max(0, cornerIndex - cornerSampleCount);
                    var refCornerEnd = Math.Min(smoothedRefComboG.Count, cornerIndex + cornerTailCount);

                    // Empty or reversed ranges leave the overlay unset.
                    if (refEnd > refStart)
                    {
                        var refBrakeLongValues = smoothedRefLongAcc.GetRange(refStart, refEnd - refStart);
                        var refBrakeXValues =
                            GetXValues(refLapModel, refStart, refEnd - refStart);
                        brakingEvent.RefLapLongAccs = refBrakeLongValues
                                                      .Select((v, i) => new Point(refBrakeXValues[i], v * accMultiplier))
                                                      .ToList();
                    }

                    if (refCornerEnd > refCornerStart)
                    {
                        var refComboValues = smoothedRefComboG.GetRange(refCornerStart, refCornerEnd - refCornerStart);
                        var refCornerXValues =
                            GetXValues(refLapModel, refCornerStart, refCornerEnd - refCornerStart);
                        brakingEvent.RefLapComboGs = refComboValues
                                                     .Select((v, i) => new Point(refCornerXValues[i], v * accMultiplier))
                                                     .ToList();
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each analysed sample in the window, clamped to the lap and alignment lengths, the
    /// rounded alignment value picks a reference index; out-of-range indices are skipped, and each
    /// reference value is plotted at the analysed sample's x value so both curves share the axis.
    /// </summary>
    private static List<Point> AlignReferenceValues(
        int compareStart, int compareEnd,
        ILapModel compareLapModel,
        IList<double> alignmentChannel,
        List<double> refValues,
        double valueMultiplier,
        IGraphViewModel graphViewModel)
    {
        var compareSamples = compareLapModel.SampleModels;
        if (compareSamples.Count == 0 || compareEnd <= compareStart)
            return new List<Point>();

        // X values are measured from the analysed lap's first sample, as in GetXValues.
        var compareBaseTime = compareSamples[0].GetChannelValue(ElapsedTimeChannel);
        var safeStart = Math.Max(0, compareStart);
        var safeEnd = Math.Min(compareEnd, Math.Min(compareSamples.Count, alignmentChannel.Count));
        var result = new List<Point>(Math.Max(0, safeEnd - safeStart));
        for (var i = safeStart; i < safeEnd; i++)
        {
            // Math.Round rounds halves to even by default, so 122.5 gives 122 and 123.5 gives 124.
            var refIdx = (int)Math.Round(alignmentChannel[i]);
            if (refIdx < 0 || refIdx >= refValues.Count)
                continue;
            var elapsedTime = compareSamples[i].GetChannelValue(ElapsedTimeChannel) - compareBaseTime;
            var refX = graphViewModel.ElapsedTimeToCursorValue(compareLapModel, elapsedTime);
            result.Add(new Point(refX, refValues[refIdx] * valueMultiplier));
        }

        return result;
    }

    /// <summary>
    /// Same alignment as AlignReferenceValues, but yields reference (lateral, longitudinal) pairs
    /// in g for the friction circle.
    /// </summary>
    private static List<Point> AlignReferenceFrictionCircle(
        int compareStart, int compareEnd,
        ILapModel compareLapModel,
        IList<double> alignmentChannel,
        List<double> refLatValues,
        List<double> refLongValues)
    {
        var compareSamples = compareLapModel.SampleModels;
        if (compareSamples.Count == 0 || compareEnd <= compareStart)
            return new List<Point>();

        var safeStart = Math.Max(0, compareStart);
        var safeEnd = Math.Min(compareEnd, Math.Min(compareSamples.Count, alignmentChannel.Count));
        var result = new List<Point>(Math.Max(0, safeEnd - safeStart));
        for (var i = safeStart; i < safeEnd; i++)
        {
            // Skips indices missing from either reference series.
            var refIdx = (int)Math.Round(alignmentChannel[i]);
            if (refIdx < 0 || refIdx >= refLatValues.Count || refIdx >= refLongValues.Count)
                continue;
            result.Add(new Point(refLatValues[refIdx], refLongValues[refIdx]));
        }

        return result;
    }

    /// <summary>
    /// Analyses the supplied lap model and returns raw per-sample acceleration data together with any
    /// detected braking events.
    /// </summary>
    /// <param name="iSessionModel">Session model (for sampling rate).</param>
    /// <param name="iLapModel">Lap to analyse.</param>
    /// <param name="corners">Optional corner definitions from the circuit model.</param>
    internal static InsightResult Analyse(ISessionModel iSessionModel, ILapModel iLapModel,
        List<CornerDefinition> corners, int? graphSmoothingOverride = null)
    {
        // Collects the raw channels, log rate, lap braking peak and detected events.
        var result = new InsightResult();

        var longAcc = iLapModel.SampleModels.GetChannelValues(LongitudinalAccelerationChannel);
        var latAcc = iLapModel.SampleModels.GetChannelValues(LateralAccelerationChannel);
        var comboG = iLapModel.SampleModels.GetChannelValues(CombinedAccelerationChannel);

        int comboSmoothWindow, accSmoothWindow;
        // An override uses the same window for combined and single-axis smoothing.
        if (graphSmoothingOverride.HasValue)
        {
            var w = graphSmoothingOverride.Value;
            comboSmoothWindow = w;
            accSmoothWindow = w;
        }
        else
        {
            // Default combined window is about one second, always odd: 20 Hz gives 10 × 2 + 1 = 21
            // samples; the single-axis window is 0.3 s, made odd and at least 3.
            comboSmoothWindow = (int)(0.5 * iSessionModel.SampleRate) * 2 + 1;
            accSmoothWindow = Math.Max(3, (int)(SustainedAccWindow * iSessionModel.SampleRate) | 1);
        }

        var comboGSmoothed = Maths.WindowSmooth(comboG, comboSmoothWindow);
        var longAccFilt = Maths.WindowSmooth(longAcc, accSmoothWindow);
        var latAccFilt = Maths.WindowSmooth(latAcc, accSmoothWindow);

        var sampleCount = iLapModel.SampleModels.Count;

        // Raw channels are stored; GenerateInsights smooths them again for display.
        result.LongAccRaw = longAcc;
        result.LatAccRaw = latAcc;
        result.ComboGraw = comboG;
        result.LogRate = iSessionModel.SampleRate;
        // Lap braking peak is the mean around the deepest smoothed longitudinal sample.
        result.MaxInLapLongAcc = MeanAroundMinimum(longAccFilt, iSessionModel.SampleInterval);

        // Corner definitions select the geometric detector; without them the threshold detector
        // runs.
        if (corners is { Count: > 0 })
        {
            DetectCornerEvents(result, corners, iLapModel, iSessionModel, longAccFilt, latAccFilt, comboGSmoothed,
                sampleCount);
            return result;
        }

        DetectBrakingEvents(result, iSessionModel, longAccFilt, latAccFilt, comboGSmoothed, comboG.Count, sampleCount);

        return result;
    }

    /// <summary>
    /// Corners are projected onto their nearest lap samples and processed in lap order. For each,
    /// the code walks back from the corner sample to find braking; with none it records a
    /// no-braking event, otherwise it measures the braking run, its peak and averages, the lateral
    /// phase and the exit. Each event bounds the searches of the next through the previous exit.
    /// </summary>
    internal static void DetectCornerEvents(InsightResult result, List<CornerDefinition> corners, ILapModel iLapModel,
        ISessionModel iSessionModel, List<double> longAccFilt, List<double> latAccFilt, List<double> comboGfilt,
        int sampleCount)
    {
        // Corners with no matching sample are dropped; that only happens on a lap with no samples.
        var sorted = corners
                     .Select(c => (corner: c, idx: FindCornerSampleIndex(iLapModel, c)))
                     .Where(x => x.idx >= 0)
                     .OrderBy(x => x.idx)
                     .ToList();

        // Eight seconds before the corner bound the quiet-point search for no-braking events.
        var lookbackSamples = (int)(iSessionModel.SampleRate * 8.0);

        for (var i = 0; i < sorted.Count; i++)
        {
            var (corner, cornerIdx) = sorted[i];

            // Walks back no further than the last event's brake end, or its cornering end for a
            // no-braking event, so one braking run is not counted twice.
            var previousExitIdx = 0;
            if (i > 0 && result.BrakingEvents.Count > 0)
            {
                var lastEvent = result.BrakingEvents[^1];
                previousExitIdx = lastEvent.NoBrakingZone ? lastEvent.CorneringEventEndIndex : lastEvent.BrakeEventEndIndex;
            }

            // The next corner's sample bounds forward searches; the last corner uses the lap end.
            var nextCornerIdx = i < sorted.Count - 1 ? sorted[i + 1].idx : sampleCount;

            // Floor for the turn-in search: the latest of one second after the previous corner,
            // the midpoint between corners, and the previous corner's exit. At 20 Hz with corners
            // at 200 and 400 and an exit at 260 this gives max(220, 300, 260) = 300.
            var searchStart = 0;
            if (i > 0)
            {
                var prevCornerIdx = sorted[i - 1].idx;
                var resumeSamples = (int)(iSessionModel.SampleRate * 1.0);
                var bridgeEnd = prevCornerIdx + resumeSamples;
                var midpoint = (prevCornerIdx + cornerIdx) / 2;
                var resumeAccel = FindCornerExitIndex(iLapModel, sorted[i - 1].corner, prevCornerIdx,
                    cornerIdx);
                searchStart = Math.Max(bridgeEnd, Math.Max(midpoint, resumeAccel));
            }

            // Walks back from the corner sample while not braking; it stops on the last braking
            // sample before the corner or at the previous exit.
            var brakingStart = cornerIdx;
            while (brakingStart > previousExitIdx && longAccFilt[brakingStart] >= CornerBrakingThresholdG)
                brakingStart--;

            // Still not braking here means the walk reached the previous exit without finding
            // braking.
            if (longAccFilt[brakingStart] >= CornerBrakingThresholdG)
            {
                // No-braking zone: no braking sample found before the corner
                var earliestPeakIdx = i > 0 && result.BrakingEvents.Count > 0
                    ? result.BrakingEvents[^1].LatAccMaxIndex
                    : 0;
                // The quiet point is the smallest absolute lateral g in up to 8 s before the
                // corner, never before the last event's lateral peak; the lateral peak is then
                // searched from there to the next corner.
                var quietSearchStart = Math.Max(earliestPeakIdx, cornerIdx - lookbackSamples);
                var quietIdx = cornerIdx;
                var minLat = Math.Abs(latAccFilt[cornerIdx]);
                // Strictly smaller values win, so ties keep the sample nearest the corner.
                for (var si = cornerIdx - 1; si >= quietSearchStart; si--)
                {
                    var absVal = Math.Abs(latAccFilt[si]);
                    if (absVal < minLat) { minLat = absVal; quietIdx = si; }
                }

                var (latAccMaxSigned, latAccMaxIdx) =
                    FindPeakLatAcc(latAccFilt, quietIdx, nextCornerIdx);
                // Exit is the sample nearest the corner's exit point between the corner and the
                // next corner.
                var corneringEventEnd = FindCornerExitIndex(iLapModel, corner, cornerIdx,
                    Math.Min(sampleCount - 1, nextCornerIdx));
                // Turn-in is searched backwards from the corner sample down to the search floor.
                var turnInPointIdx2 = FindTurnInPoint(latAccFilt, cornerIdx, searchStart,
                    iSessionModel.SampleRate);

                // No-braking events use the corner sample for brake start, brake end and
                // longitudinal peak, and the geometric exit as the cornering end.
                result.BrakingEvents.Add(new BrakingEvent
                {
                    BrakeEventStartIndex = cornerIdx,
                    BrakeEventEndIndex = cornerIdx,
                    CorneringEventEndIndex = corneringEventEnd,
                    CornerExitSampleIndex = corneringEventEnd,
                    TurnInPointIndex = turnInPointIdx2,
                    LongAccMaxIndex = cornerIdx,
                    LatAccMaxIndex = latAccMaxIdx,
                    LatAccMaxSigned = latAccMaxSigned,
                    NoBrakingZone = true,
                    TurnNumber = i + 1,
                    CornerName = corner.Name,
                    CornerEntryPosition = new Point(corner.EntryLonMinutes, corner.EntryLatMinutes),
                    CornerExitPosition = new Point(corner.ExitLonMinutes, corner.ExitLatMinutes),
                    PreviousCornerExitSampleIndex = searchStart,
                });
                continue;
            }

            // Extends back while the earlier sample is also braking, so the start is the first
            // sample of the contiguous braking run.
            var minLongAccIdx = brakingStart;
            while (minLongAccIdx > previousExitIdx && longAccFilt[minLongAccIdx - 1] < CornerBrakingThresholdG)
                minLongAccIdx--;

            // The run's latest braking sample ends the analysis range, capped to the series.
            var brakeEventEndIdx = Math.Min(brakingStart, longAccFilt.Count - 1);
            var brakeEventStartIdx = minLongAccIdx;

            // Deepest braking sample in the run; ties keep the earliest.
            var globalMinLongAccIdx = minLongAccIdx;
            var globalMinLongAcc = longAccFilt[brakeEventStartIdx];
            for (var minIdx = brakeEventStartIdx + 1; minIdx <= brakeEventEndIdx; minIdx++)
            {
                if (longAccFilt[minIdx] >= globalMinLongAcc)
                    continue;
                globalMinLongAcc = longAccFilt[minIdx];
                globalMinLongAccIdx = minIdx;
            }

            // Band peak: mean around the deepest sample within ±0.5 s.
            var longAccMax =
                PeakLongAccBand(longAccFilt, globalMinLongAccIdx, iSessionModel.SampleInterval);
            // Combined g at the deepest sample, 0 when that index is beyond the combined series.
            var comboGatPeak = globalMinLongAccIdx < comboGfilt.Count ? comboGfilt[globalMinLongAccIdx] : 0;

            // Averages cover the part of the run deeper than 75% of the band peak.
            var (avgStartIdx, avgEndIdx) = FindAveragingWindow(longAccFilt, latAccFilt,
                minLongAccIdx, brakingStart, longAccMax);
            var (longAccAvg, brakingLatAccAvg) = AverageAccelerations(longAccFilt, latAccFilt,
                avgStartIdx, avgEndIdx);

            // Lateral phase starts at the last lateral sign change in the braking run, but never
            // before the corner sample.
            var latPhaseSearchStart = FindLatPhaseSearchStart(latAccFilt, minLongAccIdx, brakingStart);
            latPhaseSearchStart = Math.Max(latPhaseSearchStart, cornerIdx);

            // Cornering end is the first lateral sign change more than one second into the phase,
            // bounded by the next corner.
            var (latAccMaxSigned2, latAccMaxIdx2, peakLatSignIdx) =
                FindLatAccPeakAndEnd(latAccFilt, latPhaseSearchStart, nextCornerIdx, iSessionModel.SampleRate);

            // A zero end means no sign change was found, so the end falls back to one second
            // before the next corner or lap end; a next corner at 900 at 20 Hz gives 880.
            if (peakLatSignIdx == 0)
                peakLatSignIdx = Math.Min(sampleCount - 1, nextCornerIdx) - iSessionModel.SampleRate;

            // Dip of combined g from the braking peak to the last braking sample, scored in
            // GenerateInsights' turn-in value.
            var comboGdip = ComboGDip(comboGfilt, globalMinLongAccIdx, brakingStart,
                comboGatPeak);
            var corneringExitSampleIdx2 = FindCornerExitIndex(iLapModel, corner, cornerIdx,
                Math.Min(sampleCount - 1, nextCornerIdx));

            // The stored brake end is the first accelerating sample from the last braking sample
            // up to the next corner, or that braking sample when none accelerates.
            var brakeEventEndIndex = brakingStart;
            var brakeEndSearchLimit = Math.Min(longAccFilt.Count, nextCornerIdx);
            for (var idx = brakingStart; idx < brakeEndSearchLimit; idx++)
            {
                if (longAccFilt[idx] > 0)
                {
                    brakeEventEndIndex = idx;
                    break;
                }
            }

            // Cornering end and corner exit are kept separately: one from the lateral sign change,
            // the other from the corner's exit geometry.
            result.BrakingEvents.Add(new BrakingEvent
            {
                BrakeEventEndIndex = brakeEventEndIndex,
                BrakeEventStartIndex = brakeEventStartIdx,
                BrakingLatAccAvg = brakingLatAccAvg,
                ComboGdip = comboGdip,
                CorneringEventEndIndex = peakLatSignIdx,
                CornerExitSampleIndex = corneringExitSampleIdx2,
                LatAccMaxIndex = latAccMaxIdx2,
                LatAccMaxSigned = latAccMaxSigned2,
                LongAccAvg = longAccAvg,
                LongAccMax = longAccMax,
                LongAccMaxIndex = globalMinLongAccIdx,
                MaxInCornerLongAcc = longAccMax,
                TurnInPointIndex = FindTurnInPoint(latAccFilt, cornerIdx, searchStart,
                    iSessionModel.SampleRate),
                TurnNumber = i + 1,
                CornerName = corner.Name,
                CornerEntryPosition = new Point(corner.EntryLonMinutes, corner.EntryLatMinutes),
                CornerExitPosition = new Point(corner.ExitLonMinutes, corner.ExitLatMinutes),
                PreviousCornerExitSampleIndex = searchStart,
            });
        }
    }

    /// <summary>
    /// Scans forward for a sample below -0.35 g, runs each event to its first accelerating sample
    /// and skips one sample when none follows. Scanning resumes at the event's end, so events never
    /// overlap, and turn numbers count the events found.
    /// </summary>
    private static void DetectBrakingEvents(InsightResult result, ISessionModel iSessionModel, List<double> longAccFilt,
        List<double> latAccFilt, List<double> comboGfilt, int dataCount, int sampleCount)
    {
        var brakeEventCount = 0;
        var sampleIndex = 0;
        while (sampleIndex < sampleCount)
        {
            // Samples at or above the threshold are not braking.
            if (longAccFilt[sampleIndex] >= BrakingThresholdG)
            {
                sampleIndex++;
                continue;
            }

            var brakeStart = sampleIndex;

            // The end is the first accelerating sample; the peak is the deepest sample before it.
            var (brakeEnd, brakeLongAccMaxIdx, comboGatPeak) =
                FindBrakeEventEnd(longAccFilt, comboGfilt, brakeStart, dataCount);

            // An end equal to the start means no accelerating sample followed, so this sample is
            // skipped.
            if (brakeEnd <= brakeStart)
            {
                sampleIndex++;
                continue;
            }

            // Same peak, averaging and lateral-phase steps as the corner path, bounded by the lap
            // end instead of a next corner.
            var longAccMax =
                PeakLongAccBand(longAccFilt, brakeLongAccMaxIdx, iSessionModel.SampleInterval);
            var (avgStartIdx, avgEndIdx) =
                FindAveragingWindow(longAccFilt, latAccFilt, brakeStart, brakeEnd, longAccMax);

            var (longAccAvg, brakingLatAccAvg) =
                AverageAccelerations(longAccFilt, latAccFilt, avgStartIdx, avgEndIdx);
            var latPhaseSearchStart = FindLatPhaseSearchStart(latAccFilt, brakeStart, brakeEnd);

            var (latAccMaxSigned, latAccMaxIdx, peakLatSignIdx) =
                FindLatAccPeakAndEnd(latAccFilt, latPhaseSearchStart, sampleCount,
                    iSessionModel.SampleRate);

            // Without a sign change the cornering end falls back to one second before the lap end;
            // 2000 samples at 20 Hz give 1979.
            if (peakLatSignIdx == 0)
                peakLatSignIdx = sampleCount - 1 - iSessionModel.SampleRate;

            // Turn-in is found backwards from the lateral peak, not from a corner position.
            var turnInPointIdx = FindTurnInFromPeak(latAccFilt, latAccMaxIdx, latAccMaxSigned,
                brakeStart, iSessionModel.SampleRate);
            var comboGdip = ComboGDip(comboGfilt, brakeLongAccMaxIdx, brakeEnd, comboGatPeak);

            brakeEventCount++;
            result.BrakingEvents.Add(new BrakingEvent
            {
                BrakeEventEndIndex = brakeEnd,
                BrakeEventStartIndex = brakeStart,
                BrakingLatAccAvg = brakingLatAccAvg,
                ComboGdip = comboGdip,
                CorneringEventEndIndex = peakLatSignIdx,
                LatAccMaxIndex = latAccMaxIdx,
                LatAccMaxSigned = latAccMaxSigned,
                LongAccAvg = longAccAvg,
                LongAccMax = longAccMax,
                LongAccMaxIndex = brakeLongAccMaxIdx,
                MaxInCornerLongAcc = longAccMax,
                TurnInPointIndex = turnInPointIdx,
                TurnNumber = brakeEventCount,
            });

            // Resuming at the brake end skips the whole event; Math.Max guarantees progress.
            sampleIndex = Math.Max(sampleIndex + 1, brakeEnd);
        }
    }

    /// <summary>
    /// Projects <paramref name="corner"/> onto the nearest matching sample in <paramref name="iLapModel"/>
    /// by searching for the sample whose lat/lon minimises squared distance to the circuit definition point.
    /// Returns the matched sample index, or -1 when the model has no samples.
    /// </summary>
    internal static int FindCornerSampleIndex(ILapModel iLapModel, CornerDefinition corner)
    {
        // Stays -1 only when the lap has no samples.
        var bestIdx = -1;
        var bestSqDist = double.MaxValue;
        for (var j = 0; j < iLapModel.SampleModels.Count; j++)
        {
            var lat = iLapModel.SampleModels[j].GetChannelValue(VBoxChannel.Latitude);
            var lon = iLapModel.SampleModels[j].GetChannelValue(VBoxChannel.Longitude);
            var dlat = lat - corner.EntryLatMinutes;
            var dlon = lon - corner.EntryLonMinutes;
            var sqDist = dlat * dlat + dlon * dlon;
            // Strictly smaller distances win, so on a lap that passes the same point twice the
            // first pass is chosen.
            if (sqDist >= bestSqDist)
                continue;
            bestSqDist = sqDist;
            bestIdx = j;
        }

        return bestIdx;
    }

    /// <summary>
    /// Finds the sample between <paramref name="searchStart"/> and <paramref name="searchEnd"/> whose lat/lon
    /// minimises squared distance to the circuit definition exit point.
    /// Returns <paramref name="searchEnd"/> when no sample is searched.
    /// </summary>
    private static int FindCornerExitIndex(ILapModel iLapModel, CornerDefinition corner, int searchStart, int searchEnd)
    {
        var bestIdx = searchEnd;
        var bestSqDist = double.MaxValue;
        // The range is clamped to the lap; an empty range returns searchEnd unchanged.
        var safeEnd = Math.Min(searchEnd, iLapModel.SampleModels.Count);
        var safeStart = Math.Max(0, searchStart);
        for (var j = safeStart; j < safeEnd; j++)
        {
            var lat = iLapModel.SampleModels[j].GetChannelValue(VBoxChannel.Latitude);
            var lon = iLapModel.SampleModels[j].GetChannelValue(VBoxChannel.Longitude);
            var dlat = lat - corner.ExitLatMinutes;
            var dlon = lon - corner.ExitLonMinutes;
            var sqDist = dlat * dlat + dlon * dlon;
            if (sqDist >= bestSqDist)
                continue;
            bestSqDist = sqDist;
            bestIdx = j;
        }

        return bestIdx;
    }

    /// <summary>
    /// Scans forward from the start to the first sample above zero, which ends the event, then
    /// finds the deepest sample before it and the combined g there. If nothing rises above zero,
    /// the start index and zero values are returned.
    /// </summary>
    internal static (int BrakeEventEndIndex, int BrakeLongAccMaxIdx, double ComboGatPeak) FindBrakeEventEnd(
        List<double> longAccFilt,
        List<double> comboGfilt,
        int brakeEventStartIndex,
        int dataCount)
    {
        var brakeEnd = brakeEventStartIndex;
        var brakeLongAccMaxIdx = brakeEventStartIndex;
        var longAccMax = 0.0;
        var comboGatPeak = 0.0;

        // The end index is exclusive of the peak search, so the accelerating sample itself never
        // counts as the peak.
        for (var eventScanIdx = brakeEventStartIndex; eventScanIdx < dataCount; eventScanIdx++)
        {
            if (longAccFilt[eventScanIdx] <= 0)
                continue;

            brakeEnd = eventScanIdx;
            // The peak starts at zero, so only negative samples can replace it; ties keep the
            // earliest.
            for (var peakIdx = brakeEventStartIndex; peakIdx < brakeEnd; peakIdx++)
            {
                if (longAccFilt[peakIdx] < longAccMax)
                {
                    longAccMax = longAccFilt[peakIdx];
                    comboGatPeak = comboGfilt[peakIdx];
                    brakeLongAccMaxIdx = peakIdx;
                }
            }

            break;
        }

        return (brakeEnd, brakeLongAccMaxIdx, comboGatPeak);
    }

    /// <summary>
    /// Takes a slice of roughly ±0.5 s around the peak, then averages around that slice's minimum;
    /// at 10 Hz this is about 5 samples each side, then one each side of the minimum.
    /// </summary>
    private static double PeakLongAccBand(List<double> longAccFilt, int peakIndex, double sampleInterval)
    {
        var halfWindowSamples = (int)(0.5 / sampleInterval);
        var bandStart = Math.Max(0, peakIndex - halfWindowSamples);
        // The slice stops one sample short of its nominal end and of the series' last sample.
        var bandCount = Math.Min(longAccFilt.Count - 1, peakIndex + halfWindowSamples) - bandStart;
        var bandValues = longAccFilt.GetRange(bandStart, bandCount);
        return MeanAroundMinimum(bandValues, sampleInterval);
    }

    /// <summary>
    /// The window starts at the first sample deeper than 75% of the band peak and ends at the last,
    /// then stretches to the first sample with significant lateral g if that is later. For a peak
    /// of -1.0 and samples -0.5, -0.8, -1.0, -0.9, -0.6 at indices 10–14 the window is 11–13.
    /// </summary>
    internal static (int AvgStartIdx, int AvgEndIdx) FindAveragingWindow(
        List<double> longAccFilt,
        List<double> latAccFilt,
        int brakeStart,
        int brakeEnd,
        double longAccMax)
    {
        var avgStartIdx = brakeStart;
        var avgEndIdx = brakeStart;
        var latCandidateStart = brakeStart;

        // First sample in the run whose lateral magnitude exceeds 0.15 g; stays at the run start
        // when none does.
        for (var i = brakeStart; i <= brakeEnd; i++)
        {
            if (Math.Abs(latAccFilt[i]) > InsightsService.LatAccSignificanceThreshold)
            {
                latCandidateStart = i;
                break;
            }
        }

        // Unmatched searches leave both ends at the run start.
        for (var i = brakeStart; i <= brakeEnd; i++)
        {
            if (longAccFilt[i] >= InsightsService.PeakPercentageForAveraging * longAccMax)
                continue;

            avgStartIdx = i;
            break;
        }

        for (var i = brakeEnd; i >= brakeStart; i--)
        {
            if (longAccFilt[i] >= InsightsService.PeakPercentageForAveraging * longAccMax)
                continue;

            avgEndIdx = i;
            break;
        }

        // Later lateral onset extends the averaging end, so braking while turning is included.
        if (latCandidateStart > avgEndIdx)
            avgEndIdx = latCandidateStart;

        return (avgStartIdx, avgEndIdx);
    }

    /// <summary>
    /// Inclusive means of both series over the window; a reversed window gives (0, 0).
    /// </summary>
    internal static (double LongAccAvg, double BrakingLatAccAvg) AverageAccelerations(
        List<double> longAccFilt,
        List<double> latAccFilt,
        int avgStartIndex,
        int avgEndIndex)
    {
        double longAccSum = 0;
        double brakingLatAccSum = 0;

        if (avgEndIndex < avgStartIndex)
            return (0, 0);

        for (var i = avgStartIndex; i <= avgEndIndex; i++)
        {
            longAccSum += longAccFilt[i];
            brakingLatAccSum += latAccFilt[i];
        }

        var count = avgEndIndex - avgStartIndex + 1;

        return (longAccSum / count, brakingLatAccSum / count);
    }

    /// <summary>
    /// Walks back from the corner sample; each sample at or above the turn-in threshold moves
    /// turn-in earlier, and the walk stops at the floor or after a quiet run longer than half a
    /// second. With no qualifying sample the corner sample itself is returned.
    /// </summary>
    internal static int FindTurnInPoint(
        List<double> latAccFilt,
        int cornerSampleIndex,
        int floorSampleIndex,
        double sampleRate)
    {
        if (latAccFilt.Count == 0)
            return cornerSampleIndex;

        // At 20 Hz the cap is 10, so the 11th quiet sample in a row ends the walk.
        var nearlyStraightLookbackCap = (int)(sampleRate * TurnInBackwardsQuietToleranceSeconds);

        var boundedFloor = Math.Max(0, floorSampleIndex);
        var scanStart = Math.Min(cornerSampleIndex, latAccFilt.Count - 1);
        var turnInIndex = scanStart;
        var nearlyStraightSamples = 0;
        // The scan start is clamped to the last index so a corner beyond the data does not
        // overrun.
        for (var i = scanStart; i >= boundedFloor; i--)
        {
            if (Math.Abs(latAccFilt[i]) >= InsightsService.TurnInLatAccThreshold)
            {
                nearlyStraightSamples = 0;
                turnInIndex = i;
                continue;
            }

            nearlyStraightSamples++;
            if (nearlyStraightSamples > nearlyStraightLookbackCap)
                break;
        }

        return turnInIndex;
    }

    /// <summary>
    /// Returns the last lateral sign change in the braking run, or the run start when there is
    /// none; exact zeros never count as a change.
    /// </summary>
    internal static int FindLatPhaseSearchStart(List<double> latAccFilt, int brakeStart, int brakeEnd)
    {
        var latAccPhaseSearchStart = brakeStart;
        for (var sampleIndex = brakeStart; sampleIndex < brakeEnd; sampleIndex++)
        {
            // Last zero crossing of lateral acceleration within the braking window.
            if ((latAccFilt[sampleIndex] > 0 && latAccFilt[sampleIndex + 1] < 0) ||
                (latAccFilt[sampleIndex] < 0 && latAccFilt[sampleIndex + 1] > 0))
            {
                latAccPhaseSearchStart = sampleIndex;
            }
        }

        return latAccPhaseSearchStart;
    }

    /// <summary>
    /// Largest absolute lateral g in the range, returned signed with its index; ties keep the
    /// earliest, and an all-zero range gives 0 at the start index.
    /// </summary>
    private static (double PeakLatAcc, int PeakLatAccIdx) FindPeakLatAcc(List<double> latAccFilt, int startIndex,
        int endIndex)
    {
        var maxLatAccMagnitude = 0.0;
        double latAccMaxSigned = 0;
        var latAccMaxIndex = startIndex;
        for (var i = startIndex; i < endIndex && i < latAccFilt.Count; i++)
        {
            var latAccMagnitude = Math.Abs(latAccFilt[i]);
            if (latAccMagnitude <= maxLatAccMagnitude)
                continue;
            maxLatAccMagnitude = latAccMagnitude;
            latAccMaxSigned = latAccFilt[i];
            latAccMaxIndex = i;
        }

        return (latAccMaxSigned, latAccMaxIndex);
    }

    /// <summary>
    /// Tracks the largest absolute lateral g while scanning and stops at the first sign change
    /// found more than one second after the start, so the peak only covers samples up to that
    /// change. An end of 0 means no change was found, which callers treat as not found.
    /// </summary>
    internal static (double LatAccMaxSigned, int LatAccMaxIndex, int CorneringEventEndIndex) FindLatAccPeakAndEnd(
        List<double> latAccFilt,
        int startSearchIndex,
        int sampleCount,
        double sampleRate)
    {
        var latAccMaxMagnitude = 0.0;
        double latAccMaxSigned2 = 0;
        var latAccMaxIdx2 = startSearchIndex;
        var peakLatSignIdx = 0;

        // The event ends at the first lateral sign change more than one second after the search start.
        for (var searchIdx = startSearchIndex; searchIdx < sampleCount; searchIdx++)
        {
            if (Math.Abs(latAccFilt[searchIdx]) > latAccMaxMagnitude)
            {
                latAccMaxMagnitude = Math.Abs(latAccFilt[searchIdx]);
                latAccMaxSigned2 = latAccFilt[searchIdx];
                latAccMaxIdx2 = searchIdx;
            }

            // More than sampleRate samples must pass first; from a start of 300 at 20 Hz, changes
            // count from index 321, and the last index is skipped because it has no successor.
            if (searchIdx - startSearchIndex > sampleRate && searchIdx < sampleCount - 1)
            {
                if ((latAccFilt[searchIdx] > 0 && latAccFilt[searchIdx + 1] < 0) ||
                    (latAccFilt[searchIdx] < 0 && latAccFilt[searchIdx + 1] > 0))
                {
                    peakLatSignIdx = searchIdx;
                    break;
                }
            }
        }

        return (latAccMaxSigned2, latAccMaxIdx2, peakLatSignIdx);
    }

    /// <summary>
    /// Walks back from the lateral peak to two seconds before the brake start; the first sample
    /// where lateral g has fallen below the threshold on the peak's side is turn-in. The smallest
    /// absolute lateral seen is the fallback when none is found.
    /// </summary>
    internal static int FindTurnInFromPeak(
        List<double> latAccFilt,
        int latAccMaxIndex,
        double latAccMaxSigned,
        int brakeEventStartIndex,
        double sampleRate)
    {
        // The floor is clamped at zero; at 20 Hz it lies 40 samples before the brake start.
        var turnInBacktrackFloor = (int)Math.Max(0, brakeEventStartIndex - sampleRate * TurnInSearchWindowSeconds);
        double minLatAccMagnitude = double.MaxValue;
        var turnInPoint = latAccMaxIndex;
        var turnInPointIndex = 0;
        for (var searchIdx = latAccMaxIndex; searchIdx >= turnInBacktrackFloor; searchIdx--)
        {
            if (Math.Abs(latAccFilt[searchIdx]) < minLatAccMagnitude)
            {
                minLatAccMagnitude = Math.Abs(latAccFilt[searchIdx]);
                turnInPoint = searchIdx;
            }

            // For a positive peak the crossing is below +0.25; for a negative peak above -0.25.
            var turnInCrossedThreshold = latAccMaxSigned > 0
                                             ? latAccFilt[searchIdx] < TurnInLatAccThreshold
                                             : latAccFilt[searchIdx] > -TurnInLatAccThreshold;
            if (turnInCrossedThreshold)
            {
                turnInPointIndex = searchIdx;
                break;
            }
        }

        // Zero means not found, so a crossing exactly at index 0 also falls back to the minimum.
        if (turnInPointIndex == 0)
            turnInPointIndex = turnInPoint;

        return turnInPointIndex;
    }

    /// <summary>
    /// Combined g at the braking peak minus the lowest combined g from the peak to the brake end
    /// inclusive; 1.1 at the peak and a low of 0.8 give a dip of 0.3.
    /// </summary>
    internal static double ComboGDip(List<double> comboGfilt, int longAccMaxIndex, int brakeEventEndIndex,
        double comboGmax)
    {
        var comboGMin = double.MaxValue;
        for (var i = longAccMaxIndex; i <= brakeEventEndIndex; i++)
        {
            if (comboGfilt[i] < comboGMin)
                comboGMin = comboGfilt[i];
        }

        return comboGmax - comboGMin;
    }

    /// <summary>Mean longitudinal acceleration within ±0.15 s of the most negative sample.</summary>
    internal static double MeanAroundMinimum(List<double> longAcc, double sampleInterval)
    {
        // The minimum starts at zero, so only negative samples move the index; with no negative
        // sample the window sits at index 0.
        var maxBrakeEarlierSpeedIndex = 0;
        var minHighspeedLongAcc = 0.0;
        for (var i = 0; i < longAcc.Count; i++)
        {
            if (longAcc[i] < minHighspeedLongAcc)
            {
                minHighspeedLongAcc = longAcc[i];
                maxBrakeEarlierSpeedIndex = i;
            }
        }

        // Half-width in samples, truncated; at 10 Hz 0.15 s gives one sample each side, so three
        // samples are averaged.
        var minIndex = (int)(0.15 / sampleInterval);
        var startIndex = Math.Max(0, maxBrakeEarlierSpeedIndex - minIndex);
        var endIndex = Math.Min(longAcc.Count - 1, maxBrakeEarlierSpeedIndex + minIndex);

        var maxBrakeEarlierSpeed = 0.0;
        for (var idx = startIndex; idx <= endIndex; idx++)
            maxBrakeEarlierSpeed += longAcc[idx];

        // The divisor counts the samples in the window after clamping to the list's ends.
        maxBrakeEarlierSpeed /= endIndex - startIndex + 1;

        return maxBrakeEarlierSpeed;
    }

    /// <summary>
    /// Reads <paramref name="lapModel"/> x-values for <paramref name="count"/> samples starting at
    /// <paramref name="startIndex"/> using the graph view model's current graph mode.
    /// </summary>
    private List<double> GetXValues(ILapModel lapModel, int startIndex, int count)
    {
        // X values are converted by the graph view model from time since the lap's first sample
        // into the current graph units, stopping at the lap's last sample.
        var graphViewModel = IServiceHelper.GetService<IGraphViewModel>();
        var baseTime = lapModel.SampleModels[0].GetChannelValue(ElapsedTimeChannel);
        var result = new List<double>(count);
        for (var i = 0; i < count && startIndex + i < lapModel.SampleModels.Count; i++)
        {
            var elapsedTime = lapModel.SampleModels[startIndex + i].GetChannelValue(ElapsedTimeChannel) - baseTime;
            result.Add(graphViewModel.ElapsedTimeToCursorValue(lapModel, elapsedTime));
        }

        return result;
    }

    /// <summary>
    /// Returns the elapsed time in seconds at <paramref name="sampleIndex"/> relative to the first sample of
    /// the lap.
    /// </summary>
    internal static double GetElapsedSeconds(ILapModel iLapModel, int sampleIndex)
    {
        if (iLapModel.SampleModels.Count == 0)
            return 0;
        // Out-of-range indices are clamped, giving the first or last sample's time.
        var clamped = Math.Clamp(sampleIndex, 0, iLapModel.SampleModels.Count - 1);
        var baseTime = iLapModel.SampleModels[0].GetChannelValue(ElapsedTimeChannel);
        return iLapModel.SampleModels[clamped].GetChannelValue(ElapsedTimeChannel) - baseTime;
    }

    /// <summary>
    /// Across every lap: the session braking peak is the largest-magnitude lap mean-around-minimum;
    /// per-corner peaks are the deepest band within 8 s before each lap's corner sample, capped at
    /// the session peak; both ceilings are 99.5th percentiles of plausible combined and finite
    /// lateral magnitudes.
    /// </summary>
    private static (double PeakGMagnitude, Dictionary<string, double> PeakGByCorner, double FrictionCircleCeilingG, double LatCeilingSessionG) ComputeSessionPeaks(
        ISessionModel iSessionModel,
        List<CornerDefinition>? corners,
        List<BrakingEvent> brakingEvents,
        int? graphSmoothingOverride = null)
    {
        double peakGMagnitude = 0;
        var peakGByCorner = new Dictionary<string, double>();
        var steadyStateMagnitudes = new List<double>();
        var allLatMagnitudes = new List<double>();

        // Pre-build corner lookup by name
        var cornerCandidates = new List<(string name, CornerDefinition corner)>();
        // Only corners named by this lap's events get per-corner peaks.
        if (corners is { Count: > 0 })
        {
            foreach (var ev in brakingEvents)
            {
                // Each corner name is added once, starting at 0.
                if (peakGByCorner.ContainsKey(ev.CornerName))
                    continue;
                var corner = corners.FirstOrDefault(c => c.Name == ev.CornerName);
                if (corner == null)
                    continue;
                cornerCandidates.Add((ev.CornerName, corner));
                peakGByCorner[ev.CornerName] = 0;
            }
        }

        const int lookbackSeconds = 8;
        var lookbackSamples = (int)(iSessionModel.SampleRate * lookbackSeconds);

        foreach (var iLapModel in iSessionModel.LapModels)
        {
            if (iLapModel.SampleModels.Count == 0)
                continue;

            var iLongAccList = iLapModel.SampleModels.GetChannelValues(LongitudinalAccelerationChannel);
            // Same single-axis window rule as Analyse, so peaks match detection smoothing; lateral
            // uses it too.
            int longSmoothWindow;
            if (graphSmoothingOverride.HasValue)
                longSmoothWindow = graphSmoothingOverride.Value;
            else
                longSmoothWindow = Math.Max(3, (int)(SustainedAccWindow * iSessionModel.SampleRate) | 1);
            var iLongAccListFiltered = Maths.WindowSmooth(iLongAccList, longSmoothWindow);

            var lapMaxMagnitude = MeanAroundMinimum(iLongAccListFiltered,
                iSessionModel.SampleInterval);
            // The signed value with the largest magnitude is kept.
            if (Math.Abs(lapMaxMagnitude) > Math.Abs(peakGMagnitude))
                peakGMagnitude = lapMaxMagnitude;

            var iLatAccListFiltered = Maths.WindowSmooth(
                iLapModel.SampleModels.GetChannelValues(LateralAccelerationChannel), longSmoothWindow);

            // Every plausible smoothed sample from every lap feeds the combined-g ceiling.
            var hullMagnitudes = Math.Min(iLatAccListFiltered.Count, iLongAccListFiltered.Count);
            for (var i = 0; i < hullMagnitudes; i++)
            {
                if (IsPlausibleG(iLatAccListFiltered[i], iLongAccListFiltered[i]))
                {
                    steadyStateMagnitudes.Add(Math.Sqrt(
                        iLatAccListFiltered[i] * iLatAccListFiltered[i] +
                        iLongAccListFiltered[i] * iLongAccListFiltered[i]));
                }
            }

            // Lateral magnitudes use every finite sample, with no combined-g plausibility test.
            foreach (var latAccSample in iLatAccListFiltered)
            {
                if (double.IsFinite(latAccSample))
                    allLatMagnitudes.Add(Math.Abs(latAccSample));
            }

            // Per-corner peaks: locate corner sample, then search 8 s back for peak braking magnitude
            foreach (var (cornerName, corner) in cornerCandidates)
            {
                var cornerIdx = FindCornerSampleIndex(iLapModel, corner);
                if (cornerIdx < 0)
                    continue;

                // Search runs from 8 s before the corner sample to the corner sample inclusive;
                // ties keep the earliest.
                var searchStart = Math.Max(0, cornerIdx - lookbackSamples);
                var minIdx = cornerIdx;
                for (var si = searchStart;
                     si <= cornerIdx && si < iLongAccListFiltered.Count;
                     si++)
                {
                    if (iLongAccListFiltered[si] < iLongAccListFiltered[minIdx])
                        minIdx = si;
                }

                var peakG = PeakLongAccBand(iLongAccListFiltered, minIdx,
                    iSessionModel.SampleInterval);
                // A lap's corner peak replaces the stored one only with a larger magnitude.
                if (Math.Abs(peakG) > Math.Abs(peakGByCorner[cornerName]))
                    peakGByCorner[cornerName] = peakG;
            }
        }

        // Corner peaks larger than the session peak are clamped to its negative magnitude; a
        // session peak of -1.1 turns a corner peak of -1.15 into -1.1, and the key list is copied
        // so the dictionary can be written while looping.
        var displayMagnitude = Math.Abs(peakGMagnitude);
        foreach (var key in peakGByCorner.Keys.ToList())
        {
            if (Math.Abs(peakGByCorner[key]) > displayMagnitude)
                peakGByCorner[key] = -displayMagnitude;
        }

        // An empty list yields 0 for either ceiling.
        var frictionCircleCeilingG = Percentile(steadyStateMagnitudes, CeilingPercentile);
        var latMagnitudeCeilingG = Percentile(allLatMagnitudes, CeilingPercentile);

        return (peakGMagnitude, peakGByCorner, frictionCircleCeilingG, latMagnitudeCeilingG);
    }

    #endregion

    /// <summary>
    /// Channel names are looked up once, when the class is first used, and kept for the process
    /// lifetime.
    /// </summary>
    private static readonly string LongitudinalAccelerationChannel =
        LocalizationService.Instance["ChannelName_LongitudinalAcceleration"] ?? string.Empty;

    private static readonly string LateralAccelerationChannel =
        LocalizationService.Instance["ChannelName_LateralAcceleration"] ?? string.Empty;

    private static readonly string CombinedAccelerationChannel =
        LocalizationService.Instance["ChannelName_CombinedAcceleration"] ?? string.Empty;

    private static readonly string ElapsedTimeChannel =
        LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
}
