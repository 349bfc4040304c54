/*
 * Selected finished laps feed SetReferenceLap, which resolves each to a lap model, sorts by
 * duration and stores the matching view model as reference. The static checks skip unfinished
 * laps, and Mirror rebuilds a gate with negated longitudes.
 */
using System.Collections.Generic;
using System.Linq;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
    public void ResetSplits()
    {
        // With no current circuit, Splits becomes an empty list rather than null.
        ame.Splits = ame.CurrentCircuit?.OriginalSplits.ToList() ?? new List<SplitPoint>();
    }

    internal static List<ILapViewModel> GetSelectedLaps(IEnumerable<ILapViewModel> lapViewModels)
    {
        return lapViewModels.Where(x => x is { IsSelected: true, IsUnfinishedLap: false }).ToList();
    }

    private bool SetReferenceLap(List<ILapViewModel> selectedLapViewModels)
    {
        if (selectedLapViewModels.Count == 0)
        {
            return false;
        }

        // Keys without a lap model drop out through OfType; OrderBy is stable, so among equal
        // durations the earlier selected lap wins.
        var ordered = selectedLapViewModels.Select(l => GetLapModel(l.Key)).OfType<ILapModel>().OrderBy(l => l.Duration).ToList();
        // No selected key resolved to a lap model, so the reference lap stays unchanged.
        if (ordered.Count == 0)
        {
            return false;
        }

        var fastestLapKey = ordered.First().Key;
        this.amf.ReferenceLapViewModel =
            selectedLapViewModels.FirstOrDefault(l => l.Key == fastestLapKey);

        return true;
    }

    internal static bool SessionHasLaps(ISessionModel s)
    {
        return s.LapModels.Any(l => !l.IsUnfinishedLap);
    }

    internal static double FastestLapTime(ISessionModel s)
    {
        // With no finished laps this yields double.MaxValue instead of Min throwing on an empty
        // sequence.
        return s.LapModels.Where(l => !l.IsUnfinishedLap).Select(l => l.Duration).DefaultIfEmpty(double.MaxValue).Min();
    }

    internal static SplitPoint Mirror(SplitPoint splitPoint)
    {
        var type = SessionService.GetType(splitPoint);
        // Only longitudes flip sign, e.g. 30.5 becomes -30.5.
        return SplitPoint.GetEcefSplitPoint(
            splitPoint.LatitudeMinutes, (LongitudeMinutes)((double)splitPoint.LongitudeMinutes * -1),
            splitPoint.LatitudeMinutesMinus10, (LongitudeMinutes)((double)splitPoint.LongitudeMinutesMinus10 * -1),
            splitPoint.GateWidth, type, splitPoint.Name);
    }

    /// <summary>Return the split type used for the mirrored split point.</summary>
    internal static SplitType GetType(SplitPoint splitPoint)
    {
        // Either start kind maps to SectorStart; every other type becomes SectorFinish.
        return splitPoint.Type is SplitType.SectorStart or SplitType.FastestSectorStart
            ? SplitType.SectorStart
            : SplitType.SectorFinish;
    }
}
