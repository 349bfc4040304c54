/*
 * Turns one braking event and its lap into a nested set of records that a driving coach reads, and
 * can write that set out as indented JSON. Build reads the event's precomputed values and rounds
 * them, and the lap's samples give the speeds. It adds a comparison with a reference lap only when
 * that is a different lap, and a gap to the fastest lap when the lap's view model supplies one.
 * The acceleration-unit divisor comes from the settings once and is passed down, so every
 * comparison stays on one scale. The builder has no fields, so calls share no state and can come
 * in any order.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Melmevo.DataSource;
using Melmevo.Utilities;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Root JSON object. When RefDelta or FastestLapDeltaToS is null, its key is left out of the output
/// rather than written as null, so readers must treat a missing key as "not available".
/// </summary>
public sealed record CoachPayload(
    [property: JsonProperty("corner")]                CoachCorner         Corner,
    [property: JsonProperty("lap")]                   CoachLap            Lap,
    [property: JsonProperty("friction_circle")]       CoachFrictionCircle FrictionCircle,
    [property: JsonProperty("braking")]               CoachBraking        Braking,
    [property: JsonProperty("turn_in")]               CoachTurnIn         TurnIn,
    [property: JsonProperty("peak_g_context")]        CoachPeakGContext   PeakGContext,
    [property: JsonProperty("speeds")]                CoachSpeeds         Speeds,
    [property: JsonProperty("ref_delta", NullValueHandling = NullValueHandling.Ignore)]
                                                     CoachRefDelta?      RefDelta,
    [property: JsonProperty("fastest_lap_delta_to_s", NullValueHandling = NullValueHandling.Ignore)]
                                                     double?             FastestLapDeltaToS
);

public sealed record CoachTurnIn(
    [property: JsonProperty("combo_g_dip")]       double ComboGDip,
    [property: JsonProperty("turn_in_force_g")]   double TurnInForceG,
    [property: JsonProperty("grip_used_pct")]     int    GripUsedPct,
    [property: JsonProperty("grip_target_pct")]   int    GripTargetPct
);

public sealed record CoachCorner(
    [property: JsonProperty("name")]        string Name,
    [property: JsonProperty("turn_number")] int    TurnNumber
);

public sealed record CoachLap(
    [property: JsonProperty("number")]     int    Number,
    [property: JsonProperty("time_s")]     double TimeS,
    [property: JsonProperty("is_fastest")] bool   IsFastest
);

public sealed record CoachFrictionCircle(
    [property: JsonProperty("peak_combined_g")]   double PeakCombinedG,
    [property: JsonProperty("ceiling_session_g")] double CeilingSessionG,
    [property: JsonProperty("grip_usage_pct")]    int    GripUsagePct,
    [property: JsonProperty("peak_lat_g")]        double PeakLatG,
    [property: JsonProperty("ceiling_lat_g")]     double CeilingLatG
);

/// <summary>
/// NoBrakingZone is written as the enum member's name, not its number, because of
/// StringEnumConverter.
/// </summary>
public sealed record CoachBraking(
    [property: JsonProperty("long_g_avg_abs")]      double  LongGAvgAbs,
    [property: JsonProperty("long_g_peak_abs")]     double  LongGPeakAbs,
    [property: JsonProperty("target_long_g_abs")]   double  TargetLongGAbs,
    [property: JsonProperty("grip_used_pct")]       int     GripUsedPct,
    [property: JsonProperty("consistency_s")]       double  ConsistencyS,
    [property: JsonProperty("consistency_target_s")] int    ConsistencyTargetS,
    [property: JsonProperty("lat_during_lift_g")]   double  LatDuringLiftG,
    [property: JsonProperty("wheel_lift_lat_g")]    double  WheelLiftLatG,
    [property: JsonProperty("no_braking_zone")]     bool NoBrakingZone
);

public sealed record CoachPeakGContext(
    [property: JsonProperty("this_corner_this_lap")]        double ThisCornerThisLap,
    [property: JsonProperty("this_corner_all_laps_best")]   double ThisCornerAllLapsBest,
    [property: JsonProperty("session_peak")]                double SessionPeak
);

public sealed record CoachSpeeds(
    [property: JsonProperty("entry")]     double Entry,
    [property: JsonProperty("min")]       double Min,
    [property: JsonProperty("exit")]      double Exit
);

/// <summary>
/// RefLapName and SectorTimeDeltaS are left out of the JSON when null; the two booleans and G
/// deltas are always written.
/// </summary>
public sealed record CoachRefDelta(
    [property: JsonProperty("ref_lap_name", NullValueHandling = NullValueHandling.Ignore)]
    string  RefLapName,
    [property: JsonProperty("ref_had_active_braking")]
    bool    RefHadActiveBraking,
    [property: JsonProperty("long_g_avg_abs_delta")]
    double  LongGAvgAbsDelta,
    [property: JsonProperty("long_g_peak_abs_delta")]
    double  LongGPeakAbsDelta,
    [property: JsonProperty("sector_time_delta_s", NullValueHandling = NullValueHandling.Ignore)]
    double? SectorTimeDeltaS
);

public static class CoachPayloadBuilder
{
    // ---- Ref-lap comparison thresholds ----
    private const double RefBrakingPeakThresholdG   = 0.4;
    /// <summary>
    /// With a peak of -0.8 the cutoff is -0.6, so only samples braking at least three quarters as
    /// hard as the peak enter the reference average.
    /// </summary>
    private const double RefAveragingPeakFraction   = 0.75;   // Y > peakG * 0.75 excluded

    /// <summary>
    /// Builds the coach payload for a braking event.
    /// </summary>
    public static CoachPayload Build(
        BrakingEvent       ev,
        ILapModel          currentLap,
        ILapViewModel      currentLapVm,
        ILapModel?         refLap,
        ILapViewModel?     refLapVm,
        IGeneralSettingsModel settings)
    {
        // Acceleration unit constant chosen by the user.
        double accMultiplier = GetAccelerationUnitConstant(settings);

        // ---- Corner ----
        var corner = new CoachCorner(
            Name:       ev.CornerName,
            TurnNumber: ev.TurnNumber);

        // ---- Lap ----
        var lap = new CoachLap(
            Number:     currentLap.LapNumber,
            TimeS:      Math.Round(currentLap.Duration, 3),
            IsFastest:  currentLapVm is { IsFastestLap: true });

        // ---- Friction Circle ----
        // Grip usage: peak combined in corner as % of best combined anywhere in session.
        int gripPct = ev.FrictionCircleCeilingSessionG > 0.0
            ? (int)Math.Round(ev.FrictionCirclePeakInCornerG / ev.FrictionCircleCeilingSessionG * 100.0)
            : 0;

        // Every G value is rounded to three decimals. GripUsagePct is computed above from the
        // unrounded values, so it can differ slightly from a ratio of the rounded figures.
        var frictionCircle = new CoachFrictionCircle(
            PeakCombinedG:  Round3(ev.FrictionCirclePeakInCornerG),
            CeilingSessionG: Round3(ev.FrictionCircleCeilingSessionG),
            GripUsagePct:   gripPct,
            PeakLatG:       Round3(ev.LatPeakInCornerG),
            CeilingLatG:    Round3(ev.LatCeilingSessionG));

        // ---- Braking ----
        var braking = new CoachBraking(
            LongGAvgAbs:        Round3(Math.Abs(ev.LongAccAvg)),
            LongGPeakAbs:       Round3(Math.Abs(ev.LongAccMax)),
            TargetLongGAbs:     Round3(-ev.BrakingForceTargetValue / accMultiplier),
            GripUsedPct:        ev.BrakingGripValue,
            ConsistencyS:       ev.BrakingConsistencyValue,
            ConsistencyTargetS: (int)Math.Round(ev.BrakingConsistencyTargetValue),
            LatDuringLiftG:     Round3(Math.Abs(ev.BrakingLatAccAvg)),
            WheelLiftLatG:      Round3(ev.MaxInCornerLongAcc),
            NoBrakingZone:      ev.NoBrakingZone);

        // ---- Turn-In ----
        var turnIn = new CoachTurnIn(
            ComboGDip:      Round3(ev.ComboGdip),
            TurnInForceG:   Round3(Math.Abs(ev.LatAccMaxSigned)),
            GripUsedPct:    ev.TurnInGripValue,
            GripTargetPct:  (int)Math.Round(ev.TurnInForceTargetValue));

        // ---- Peak G Context ----
        var peakGContext = new CoachPeakGContext(
            ThisCornerThisLap:      Round3(Math.Abs(ev.LongAccMax)),
            ThisCornerAllLapsBest:  Round3(ev.PeakGCornerValue / accMultiplier),
            SessionPeak:            Round3(ev.PeakGSessionValue / accMultiplier));

        // ---- Speeds ----
        var speeds = BuildSpeeds(ev, currentLap);

        // ---- Ref Delta ----
        CoachRefDelta? refDelta = null;
        // A reference equal to the current lap by Key gets no comparison, since every delta would
        // only compare the lap with itself.
        if (refLap is not null && refLap.Key != currentLap.Key)
            refDelta = BuildRefDelta(ev, currentLap, refLap, refLapVm, accMultiplier);

        // ---- Fastest-Lap Delta ----
        double? fastestLapDeltaToS = ResolveFastestLapDeltaToS(currentLap, currentLapVm);

        // Every argument is built above, so a null reference lap or view model only empties the
        // two optional entries.
        return new CoachPayload(
            Corner:           corner,
            Lap:              lap,
            FrictionCircle:   frictionCircle,
            Braking:          braking,
            TurnIn:           turnIn,
            PeakGContext:     peakGContext,
            Speeds:           speeds,
            RefDelta:         refDelta,
            FastestLapDeltaToS:  fastestLapDeltaToS);
    }

    /// <summary>
    /// Convenience wrapper: builds the record and serialises it to indented JSON.
    /// </summary>
    public static string BuildJson(
        BrakingEvent          ev,
        ILapModel             currentLap,
        ILapViewModel         currentLapVm,
        ILapModel?            refLap,
        ILapViewModel?        refLapVm,
        IGeneralSettingsModel settings)
    {
        // Serialising with Newtonsoft honours the JsonProperty names and null-handling on the
        // records.
        var payload = Build(ev, currentLap, currentLapVm, refLap, refLapVm, settings);
        return JsonConvert.SerializeObject(payload, Formatting.Indented);
    }

    // -----------------------------------------------------------------------
    // Private helpers
    // -----------------------------------------------------------------------

    private static double GetAccelerationUnitConstant(IGeneralSettingsModel settings) =>
        settings.AccelerationUnits switch
        {
            AccelerationUnit.MetresPerSecondSquared => AccelerationConstants.GToMetresPerSecondSquared,
            AccelerationUnit.FeetPerSecondSquared   => AccelerationConstants.GToFeetPerSecondSquared,
            _                                       => 1.0,
        };

    /// <summary>
    /// Reads Velocity from the current lap's samples between the event's brake start and cornering
    /// end. An empty sample list gives zeros for all three speeds.
    /// </summary>
    private static CoachSpeeds BuildSpeeds(BrakingEvent ev, ILapModel currentLap)
    {
        var samples = currentLap.SampleModels;
        if (samples.Count == 0)
            return new CoachSpeeds(0.0, 0.0, 0.0);

        int count           = samples.Count;
        // Clamping keeps out-of-range event indices readable: with 300 samples, 500 becomes 299
        // and -3 becomes 0.
        int brakeStartIdx   = ClampIndex(ev.BrakeEventStartIndex, count);
        int corneringEndIdx = ClampIndex(ev.CorneringEventEndIndex, count);

        // Entry speed is the sample at brake start and exit speed the sample at cornering end,
        // both after clamping.
        double entrySpeed = samples[brakeStartIdx].GetChannelValue(VBoxChannel.Velocity);
        double exitSpeed  = samples[corneringEndIdx].GetChannelValue(VBoxChannel.Velocity);

        // Min speed inside the corner: scan sample range [brakeStart .. cornerEnd] and take
        // the minimum Velocity.
        double minSpeed = double.MaxValue;
        // Ordering the two indices keeps the scan working even when brake start lies after
        // cornering end.
        int from = Math.Min(brakeStartIdx, corneringEndIdx);
        int to   = Math.Max(brakeStartIdx, corneringEndIdx);
        for (int i = from; i <= to; i++)
        {
            double v = samples[i].GetChannelValue(VBoxChannel.Velocity);
            if (v < minSpeed) minSpeed = v;
        }
        // The loop always runs at least once. minSpeed stays at MaxValue only if no velocity
        // compared lower, for example when every value is NaN, because comparisons with NaN are
        // false. In that case zero is reported.
        if (minSpeed == double.MaxValue) minSpeed = 0.0;

        return new CoachSpeeds(
            Entry: Round1(entrySpeed),
            Min:   Round1(minSpeed),
            Exit:  Round1(exitSpeed));
    }

    /// <summary>
    /// Compares the event's braking with the reference lap's longitudinal acceleration points. Each
    /// delta is the current value minus the reference value, so a positive delta means a larger
    /// magnitude on the current lap.
    /// </summary>
    private static CoachRefDelta BuildRefDelta(
        BrakingEvent       ev,
        ILapModel          currentLap,
        ILapModel          refLap,
        ILapViewModel?     refLapVm,
        double             accMultiplier)
    {
        // Points with negative Y are treated as braking. The most negative one is the peak.
        var refBrakingAccs = ev.RefLapLongAccs;

        // Find the reference peak (most negative).
        double refAccPeak = 0.0;
        // The search starts at zero, so positive values never count as the peak, and an empty list
        // leaves the peak at zero.
        foreach (var p in refBrakingAccs)
            if (p.Y < refAccPeak) refAccPeak = p.Y;

        // The peak is divided by the unit divisor before testing it against 0.4. With a divisor of
        // 1.0, a peak of -0.35 fails the test, and the average below stays zero.
        bool   refHadPeakAbove0_4 = Math.Abs(refAccPeak / accMultiplier) >= RefBrakingPeakThresholdG;

        double refLatAccAvg = 0.0;
        if (refHadPeakAbove0_4 && refBrakingAccs.Count > 0)
        {
            // The peak is negative, so the cutoff is less negative than the peak. Points above the
            // cutoff brake more lightly and are skipped.
            double excludeAbove = refAccPeak * RefAveragingPeakFraction;
            double sum    = 0.0;
            int    counter = 0;
            foreach (var p in refBrakingAccs)
            {
                if (p.Y > excludeAbove) continue;
                sum += p.Y;
                counter++;
            }
            // The peak point always passes its own cutoff, so counter is at least 1 here. Math.Max
            // still guards the division.
            int denom = Math.Max(counter, 1);
            refLatAccAvg = Math.Abs(sum / denom / accMultiplier);
        }

        double refLongGAvgAbs = Math.Abs(ev.LongAccAvg);
        double refLongGPeakAbs = Math.Abs(ev.LongAccMax);

        // When the reference braking was not active, refLatAccAvg is zero, so the average delta
        // equals the current average magnitude.
        double longGAvgAbsDelta  = refLongGAvgAbs  - refLatAccAvg;
        double longGPeakAbsDelta = refLongGPeakAbs - Math.Abs(refAccPeak / accMultiplier);

        double? sectorTimeDelta = ResolveSectorTimeDelta(ev, currentLap, refLap);

        return new CoachRefDelta(
            RefLapName:           refLapVm?.DisplayName,
            RefHadActiveBraking:  refHadPeakAbove0_4,
            LongGAvgAbsDelta:     Round3(longGAvgAbsDelta),
            LongGPeakAbsDelta:    Round3(longGPeakAbsDelta),
            SectorTimeDeltaS:     sectorTimeDelta);
    }

    /// <summary>
    /// Finds the sector that holds the turn-in sample and returns the current lap's time in that
    /// sector minus the reference lap's. It returns null when the sector list or either lap's
    /// sector times are missing or empty.
    /// </summary>
    private static double? ResolveSectorTimeDelta(BrakingEvent ev, ILapModel currentLap, ILapModel refLap)
    {
        var sectorIdx = currentLap.SectorIndices;
        var curTimes  = currentLap.SectorTimesSectorToSector;
        var refTimes  = refLap.SectorTimesSectorToSector;

        if (sectorIdx is null || sectorIdx.Length == 0)        return null;
        if (curTimes is null || refTimes is null)              return null;
        if (curTimes.Count == 0 || refTimes.Count == 0)        return null;

        // Identify which sector the event's Turn-In point falls inside, using current lap's
        // SectorIndices.
        int sectorCount = sectorIdx.Length;
        int targetIdx   = -1;
        // The loop expects SectorIndices in ascending order and keeps the last start at or before
        // turn-in. With [0, 120, 340] and turn-in 200, it picks 1 and breaks at 340.
        for (int i = 0; i < sectorCount; i++)
        {
            if (sectorIdx[i] > ev.TurnInPointIndex) break;
            targetIdx = i;
        }
        // A turn-in before the first sector start, or a sector beyond either lap's times, gives
        // null rather than an exception.
        if (targetIdx < 0)                                     return null;
        if (targetIdx >= curTimes.Count || targetIdx >= refTimes.Count) return null;

        return Round3(curTimes[targetIdx] - refTimes[targetIdx]);
    }

    /// <summary>
    /// The fastest lap reports 0.0. Otherwise the view model's Delta is used, rounded to
    /// milliseconds. A null view model, or a Delta of exactly zero on a lap that is not the
    /// fastest, gives null, so the key is left out of the JSON.
    /// </summary>
    private static double? ResolveFastestLapDeltaToS(ILapModel currentLap, ILapViewModel? currentLapVm)
    {
        if (currentLapVm is null)               return null;
        if (currentLapVm.IsFastestLap)          return 0.0;
        if (currentLapVm.Delta != 0.0)          return Math.Round(currentLapVm.Delta, 3);
        return null;
    }

    /// <summary>
    /// For a count of zero the upper bound becomes 0 instead of -1, so Math.Clamp never receives a
    /// maximum below its minimum.
    /// </summary>
    private static int ClampIndex(int value, int count) =>
        Math.Clamp(value, 0, Math.Max(0, count - 1));

    /// <summary>
    /// Math.Round rounds halves to even by default, so 12.25 becomes 12.2 rather than 12.3.
    /// </summary>
    private static double Round1(double v) => Math.Round(v, 1);
    private static double Round3(double v) => Math.Round(v, 3);
}
