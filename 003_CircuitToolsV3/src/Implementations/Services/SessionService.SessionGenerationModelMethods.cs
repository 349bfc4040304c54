/*
 * Finds known circuits near the log's fastest sample and tests each one against the log by timing
 * laps with that circuit's gates. Each candidate's splits are loaded into the shared global
 * lap-timing state at the current gate width. A candidate is selected when it yields at least one
 * lap with a positive distance, and the global splits are restored afterwards. When sessions are
 * already loaded and no nearby circuit shares a name with theirs, the nearby list is returned
 * untested.
 */
namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService
{
    /// <summary>
    /// Identify the circuit.
    /// </summary>
    /// <param name="parsedData"></param>
    /// <returns></returns>
    public List<ICircuitModel> Identify(ParsedData parsedData)
    {
        ICircuitService iCircuitService = IServiceHelper.GetService<ICircuitService>();
        int globalFastestSampleIndex = iCircuitService.FindIndexOfFastestSample(parsedData);
        // A negative index means no fastest sample was found, so no circuit can be located.
        if (globalFastestSampleIndex < 0)
        {
            return [];
        }

        List<ICircuitModel>? circuitsNear = iCircuitService
            .GetCircuitsNear(latitude: parsedData.Data.LatitudeMinutes[globalFastestSampleIndex], longitude: parsedData.Data.LongitudeMinutes[globalFastestSampleIndex], nearestPointOnly: false);

        if (ame.SessionModels.Count > 0)
        {
            List<string> circuitNamesForCircuitsFromExistingSessions = ame.CircuitModels.Select(i => i.Name).ToList();
            if (!circuitsNear.IntersectBy(circuitNamesForCircuitsFromExistingSessions, i => i.Name).Any())
            {
                return circuitsNear;
            }
        }

        ISessionModel? lastSessionModel = null;
        SplitPoint? lastStartFinish = null;

        // When nothing is near and no circuit is loaded, a fresh circuit model is returned only if
        // a shared start/finish exists; otherwise the result is empty.
        if (circuitsNear.Count == 0 && ame.CircuitModels.Count == 0)
        {
            if (ame.StartFinish is null)
            {
                return [];
            }

            ICircuitModel iGpsCircuitDetails = IServiceHelper.GetService<ICircuitModel>();
            return [iGpsCircuitDetails];
        }

        // Snapshot of the global splits, restored after the candidates have been tried.
        List<SplitPoint> allSplits = [.. Global.Instance.Splits];

        double currentGateWidth = amd.GateWidthMetres;

        if (lastSessionModel?.FileStartFinish is not null)
        {
            var previousStartFinish = lastSessionModel.FileStartFinish;
            lastStartFinish = SplitPoint.GetEcefSplitPoint(previousStartFinish.LatitudeMinutes, previousStartFinish.LongitudeMinutes, previousStartFinish.LatitudeMinutesMinus10, previousStartFinish.LongitudeMinutesMinus10, currentGateWidth, previousStartFinish.Type, previousStartFinish.Name);
        }

        List<ICircuitModel> outputModels = [];

        foreach (ICircuitModel circuit in circuitsNear)
        {
            List<SplitPoint> circuitNearSplits = [.. circuit.OriginalSplits.Select(i => SplitPoint.GetEcefSplitPoint(i.LatitudeMinutes, i.LongitudeMinutes, i.LatitudeMinutesMinus10, i.LongitudeMinutesMinus10, currentGateWidth, i.Type, i.Name))];

            // Select the circuit
            Global.Instance.Splits = [.. (lastStartFinish is not null ? new ObservableCollection<SplitPoint> { lastStartFinish } : new ObservableCollection<SplitPoint>(circuitNearSplits))];
            // The gate width is set alongside the splits because the virtual gate calculation uses
            // both.
            Global.Instance.GateWidthMetres = (DistanceMetres)amd.GateWidthMetres;
            LapTiming.CalculateVirtualGateInformation();

            LapData iLapData = iCircuitService.GetLapData(parsedData);

            outputModels.Add(circuit);
            // Selection needs both a positive lap count and at least one positive distance value.
            circuit.IsSelected = iLapData.LapCount > 0 && iLapData.Distance.Any(j => j > 0);
        }

        // Reset to the previously selected circuit
        Global.Instance.Splits = [.. allSplits];
        // Recomputing after the restore leaves global lap timing as it was before the loop.
        Global.Instance.GateWidthMetres = (DistanceMetres)amd.GateWidthMetres;
        LapTiming.CalculateVirtualGateInformation();

        return outputModels;
    }
}
