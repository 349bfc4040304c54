using Newtonsoft.Json;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Structured coaching payload. It has always-present sections (corner / lap /
/// friction_circle / braking) and optional context sections (turn_in /
/// peak_g_context / speeds_kph). ref_delta and time_loss_vs_best_s are left out
/// of the JSON when they are null.
/// </summary>
public sealed record CoachPayload(
    [property: JsonProperty("corner")]             CoachCorner              Corner,
    [property: JsonProperty("lap")]                CoachLap                Lap,
    [property: JsonProperty("friction_circle")]    CoachFrictionCircle     FrictionCircle,
    [property: JsonProperty("braking")]            CoachBraking            Braking,
    [property: JsonProperty("turn_in")]            CoachTurnIn?            TurnIn,
    [property: JsonProperty("peak_g_context")]     CoachPeakGContext?      PeakGContext,
    [property: JsonProperty("speeds_kph")]         CoachSpeeds?            Speeds,
    [property: JsonProperty("ref_delta", NullValueHandling = NullValueHandling.Ignore)]
                                                   CoachRefDelta?          RefDelta,
    [property: JsonProperty("time_loss_vs_best_s", NullValueHandling = NullValueHandling.Ignore)]
                                                   double?                 TimeLossVsBestS);

/// <summary>Corner identity: the corner label and its turn number.</summary>
public sealed record CoachCorner(
    [property: JsonProperty("name")]               string Name,
    [property: JsonProperty("turn")]               int    Turn);

/// <summary>Lap number, lap time in seconds, and whether it is the best lap.</summary>
public sealed record CoachLap(
    [property: JsonProperty("number")]             int    Number,
    [property: JsonProperty("time_s")]             double TimeS,
    [property: JsonProperty("is_best")]            bool   IsBest);

/// <summary>
/// Friction-circle peak G in the corner and the session ceiling, for both the
/// longitudinal and the lateral axis, together with a usage percentage.
/// </summary>
public sealed record CoachFrictionCircle(
    [property: JsonProperty("peak_in_corner_g")]   double PeakInCornerG,
    [property: JsonProperty("ceiling_session_g")]  double CeilingSessionG,
    [property: JsonProperty("usage_pct")]          int    UsagePct,
    [property: JsonProperty("lat_peak_in_corner_g")] double LatPeakInCornerG,
    [property: JsonProperty("lat_ceiling_session_g")] double LatCeilingSessionG);

/// <summary>
/// Braking sub-block: average, peak and target longitudinal G, grip usage,
/// consistency against its target, lateral G while braking, the maximum
/// in-corner longitudinal G, and whether the corner has no braking zone.
/// </summary>
public sealed record CoachBraking(
    [property: JsonProperty("long_g_avg")]           double LongGAvg,
    [property: JsonProperty("long_g_peak")]          double LongGPeak,
    [property: JsonProperty("long_g_target")]        double LongGTarget,
    [property: JsonProperty("grip_used_pct")]        int    GripUsedPct,
    [property: JsonProperty("consistency_pct")]      int    ConsistencyPct,
    [property: JsonProperty("consistency_target_pct")] int  ConsistencyTargetPct,
    [property: JsonProperty("lat_g_during_braking")]  double LatGDuringBraking,
    [property: JsonProperty("max_in_corner_long_g")] double MaxInCornerLongG,
    [property: JsonProperty("no_braking_zone")]      bool   NoBrakingZone);
