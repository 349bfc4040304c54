/*
 * Builds session models from parsed log data and rebuilds their lap and sector data when gates or
 * gate width change. CreateSessionModel keys each session by the logged file's full path and
 * reuses an already loaded model. Otherwise it fills metadata, sample rate, video start times and
 * circuit notes before choosing a circuit, and the first loaded session also seeds the shared
 * start/finish and finish. Regeneration and alignment load gate split points into the global
 * lap-timing state, recompute laps, and mark sector sample indices for every session in parallel
 * on a worker thread. Afterwards they refresh ideal-lap data, visibility, sector colours and the
 * notes grid.
 */
namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService
{
    /// <summary>
    /// Create a session model to host the corresponding lap and sample models.
    /// </summary>
    /// <param name="iParsedData"></param>
    /// <returns></returns>
    public (ISessionModel iSessionModel, List<ICircuitModel> iCircuitModels) CreateSessionModel(ParsedData iParsedData)
    {
        // The full path is the session key, so loading the same file twice returns the existing
        // model together with the currently loaded circuits.
        string key = iParsedData.Details.TheFile.FullName;

        ISessionModel? existingSessionModel = ame.SessionModels.FirstOrDefault(i => i.Key == key);
        if (existingSessionModel is not null)
        {
            return (existingSessionModel, ame.CircuitModels);
        }

        ISessionModel iSessionModel = IServiceHelper.GetService<ISessionModel>();
        iSessionModel.Key = key;
        iSessionModel.DisplayName = Path.GetFileNameWithoutExtension(iParsedData.Details.TheFile.Name);
        (iSessionModel.Driver, iSessionModel.Vehicle, iSessionModel.Weather, iSessionModel.Notes) = GetMetadata(iParsedData);
        // Convert.ToInt32 rounds a half to even, so 10 Hz gives 10 and 12.5 Hz gives 12.
        iSessionModel.SampleRate = Convert.ToInt32(iParsedData.Details.LogRateHz);
        // The interval is the reciprocal rounded to two places: 10 Hz gives 0.1, 25 Hz gives 0.04
        // and 30 Hz gives 0.03.
        iSessionModel.SampleInterval = Math.Round(1 / iParsedData.Details.LogRateHz, 2, MidpointRounding.AwayFromZero);
        iSessionModel.AviStartTimes = GetAviStartTimes(ref iParsedData);

        // get notes before determining the circuit (because notes have labels associated with particular gates)
        IFileService iFileService = IServiceHelper.GetService<IFileService>();
        iSessionModel.CircuitNotes = iFileService.LoadCircuitNotes(key);

        // Apply overrides for any duplicate labels.
        PropagateCircuitNoteLabelOverrides(iSessionModel);

        (List<ICircuitModel> iCircuitModels, iSessionModel.FileStartFinish, iSessionModel.FileFinish) = DetermineCircuitToSelect(iParsedData);

        // Once other sessions are loaded, the globally current circuit is used so that every
        // session stays on one circuit. The first session instead takes whichever circuit
        // DetermineCircuitToSelect marked.
        ICircuitModel? circuitToSelect = ame.SessionModels.Count > 0
            ? amg.CurrentCircuit
            : iCircuitModels.FirstOrDefault(i => i.IsSelected);

        if (circuitToSelect is not null)
        {
            // Makes the selection exclusive; when no circuit was chosen, the flags stay as
            // DetermineCircuitToSelect set them.
            iCircuitModels.ForEach(i => i.IsSelected = i == circuitToSelect);
        }

        // Only the first session sets the shared start/finish and finish; later sessions keep
        // their file values without altering the shared ones.
        if (ame.SessionModels.Count == 0)
        {
            ame.StartFinish = iSessionModel.FileStartFinish;
            ame.Finish = iSessionModel.FileFinish;
        }

        return (iSessionModel, iCircuitModels);
    }

    /// <summary>
    /// Regenerate session models.
    /// </summary>
    /// <param name="iSessionModel"></param>
    /// <param name="parsedData"></param>
    /// <param name="newStartFinish"></param>
    /// <param name="newFinish"></param>
    /// <returns></returns>
    public async Task RegenerateSessionModels(ISessionModel iSessionModel, ParsedData parsedData, SplitPoint? newStartFinish, SplitPoint? newFinish)
    {
        IFileService iFileService = IServiceHelper.GetService<IFileService>();
        // SplitPoint is a record, so this comparison is by value. A start/finish equal to the
        // file's own is not stored, so EnforcedStartFinish is non-null only for a real override.
        iSessionModel.EnforcedStartFinish = newStartFinish != iSessionModel.FileStartFinish ? newStartFinish : null;
        iSessionModel.FileFinish = newFinish;

        // The effective start/finish is the override when present and the file's own gate
        // otherwise.
        SplitPoint? selectedStartFinish = iSessionModel.EnforcedStartFinish ?? iSessionModel.FileStartFinish;

        ICircuitService iCircuitService = IServiceHelper.GetService<ICircuitService>();
        if (selectedStartFinish is not null)
        {
            iCircuitService.PrepareGlobalsForQuery();
        }

        double currentGateWidth = amd.GateWidthMetres;
        DistanceMetres distanceMetres = (DistanceMetres)currentGateWidth;
        if (selectedStartFinish is not null)
        {
            // The global splits become this single gate, rebuilt at the current gate width, so
            // laps are timed against it alone.
            Global.Instance.Splits = [SplitPoint.GetEcefSplitPoint(selectedStartFinish.LatitudeMinutes, selectedStartFinish.LongitudeMinutes, selectedStartFinish.LatitudeMinutesMinus10, selectedStartFinish.LongitudeMinutesMinus10, currentGateWidth, selectedStartFinish.Type, selectedStartFinish.Name)];
        }

        Global.Instance.GateWidthMetres = distanceMetres;
        // Virtual gate information must be recomputed after the splits and width change, because
        // the lap data requested below is derived from them.
        LapTiming.CalculateVirtualGateInformation();

        // Notes are always rebuilt from the file's start/finish and finish, never from the
        // enforced override.
        iSessionModel.CircuitNotes = iFileService.GenerateCircuitNotes(iSessionModel.FileStartFinish, iSessionModel.FileFinish, distanceMetres);

        // Propagate notes back to the session, as the label changed in the note editor
        PropagateGateOverrides(iSessionModel);

        LapData iLapData = await iCircuitService.GetLapDataAsync(parsedData);

        // Calculating new finish time offsets...
        SplitPoint? fileFinish = null;
        if (iSessionModel.FileFinish is not null)
        {
            // The new finish offset is the sum of the first LapCount + 1 kinematic relative times.
            // For example, 2 laps with times 30, 95 and 94 s give 219 s; Take stops early if the
            // list is shorter.
            fileFinish = iSessionModel.FileFinish with
            {
                TimeOffset = TimeOfDay.FromSeconds(timeInSeconds: iLapData.RelativeTimeKinematic.Take((int)iLapData.LapCount + 1).Sum(i => i.TotalSeconds))
            };
        }

        // Without a file finish, the finish stays null.
        iSessionModel.FileFinish = fileFinish;

        await UpdateSessionModelsWithLapDataAsync(iSessionModel, iLapData, distanceMetres);
        // Sector marking for all loaded sessions uses the circuit service's split points, not the
        // single gate set above.
        await SessionGenerationFollowOnTasks(iCircuitService.SplitPoints);

        // Restores the full split set and recomputes virtual gates, undoing the single-gate setup
        // used for this session's lap data.
        Global.Instance.Splits = [.. iCircuitService.SplitPoints];
        Global.Instance.GateWidthMetres = distanceMetres;
        LapTiming.CalculateVirtualGateInformation();
    }

    /// <summary>
    /// Continue to generate laps on a separate thread.
    /// </summary>
    /// <param name="splitPoints"></param>
    /// <returns></returns>
    public async Task SessionGenerationFollowOnTasks(List<SplitPoint> splitPoints)
    {
        // Sessions are processed in parallel on a pool thread, while each session's laps run one
        // after another. The refresh steps after the await run only once every session is done.
        await Task.Run(() =>
        {
            // The gate width is read once, so every session in this pass uses the same value.
            double currentGateWidth = amd.GateWidthMetres;
            Parallel.ForEach(ame.SessionModels, iSessionModel =>
            {
                iSessionModel.CircuitNotes = IServiceHelper.GetService<IFileService>().GenerateCircuitNotes(iSessionModel.FileStartFinish, iSessionModel.FileFinish, (DistanceMetres)currentGateWidth);

                // Propagate notes back to the session, as the label changed in the note editor
                PropagateGateOverrides(iSessionModel);

                // First, the original laps
                iSessionModel.LapModels.ForEach(iLapModel =>
                {
                    (LapModel? markedLap, int[]? iSectorIndices) = MarkSectors(splitPoints, iLapModel);
                    // Only the sector indices are kept; the marked lap returned alongside them is
                    // discarded.
                    iLapModel.SectorIndices = iSectorIndices;
                });

                // Now, the best virtual lap
                if (iSessionModel.VirtualBestLapCount > 0)
                {
                    // The virtual best lap is named and marked only when the session has at least
                    // one virtual best lap.
                    iSessionModel.VirtualBestLapModel.Name = Results.VirtualBest;
                    (_, int[]? iSectorIndices) = MarkSectors(splitPoints, iSessionModel.VirtualBestLapModel);
                    iSessionModel.VirtualBestLapModel.SectorIndices = iSectorIndices;
                }
            });
        });

        // These run after the parallel pass, so ideal-lap data and colours see the sector indices
        // of every session.
        UpdateIdealLapModelData();
        amf.RaiseVisibility();
        AssignColoursToSectors();
        // Incrementing the counter signals the notes grid to refresh; its value itself carries no
        // data.
        IServiceHelper.GetService<INotesViewModel>().UpdateDataGrid++;
    }

    /// <summary>
    /// Align lap models.
    /// </summary>
    /// <returns></returns>
    public async Task AlignLaps()
    {
        // Two separate parallel passes ensure that every session's notes are regenerated before
        // any sector marking starts.
        await Task.Run(() =>
        {
            double currentGateWidth = amd.GateWidthMetres;

            // Mark the gates for lap lines in the first instance...
            Parallel.ForEach(ame.SessionModels, iSessionModel =>
            {
                iSessionModel.CircuitNotes = IServiceHelper.GetService<IFileService>().GenerateCircuitNotes(iSessionModel.FileStartFinish, iSessionModel.FileFinish, (DistanceMetres)currentGateWidth);

                // Propagate notes back to the session, as the label changed in the note editor
                PropagateGateOverrides(iSessionModel);
            });

            // ...and then sector lines as a separate operation
            Parallel.ForEach(ame.SessionModels, iSessionModel =>
            {
                // First, the original laps
                iSessionModel.LapModels.ForEach(iLapModel =>
                {
                    // The indices are computed from the lap, passed back into the other
                    // MarkSectors overload, and then stored on the lap; that call's return value
                    // is not used.
                    int[]? iSectorIndices = MarkSectors(iLapModel);
                    _ = MarkSectors(iLapModel, iSectorIndices);
                    iLapModel.SectorIndices = iSectorIndices;
                });

                // Now, the best virtual lap
                if (iSessionModel.VirtualBestLapCount > 0)
                {
                    iSessionModel.VirtualBestLapModel.Name = Results.VirtualBest;
                    int[]? iSectorIndices = MarkSectors(iSessionModel.VirtualBestLapModel);
                    _ = MarkSectors(iSessionModel.VirtualBestLapModel, iSectorIndices);
                    iSessionModel.VirtualBestLapModel.SectorIndices = iSectorIndices;
                }
            });
        });

        UpdateIdealLapModelData();
        amf.RaiseVisibility();
        AssignColoursToSectors();
        IServiceHelper.GetService<INotesViewModel>().UpdateDataGrid++;
        ICircuitMapViewModel iCircuitMapViewModel = IServiceHelper.GetService<ICircuitMapViewModel>();
        // Assigns the property its own value, so whatever its setter does runs again with the
        // realigned laps.
        iCircuitMapViewModel.SessionPointLapData = iCircuitMapViewModel.SessionPointLapData;
    }

    /// <summary>
    /// Determine the default selection of a finish line based on the first fastest sample and the found circuits or file finish.
    /// </summary>
    /// <param name="parsedData"></param>
    /// <returns></returns>
    public (List<ICircuitModel> iCircuitModels, SplitPoint? fileStartFinish, SplitPoint? fileEnd) DetermineCircuitToSelect(ParsedData parsedData)
    {
        // Identify marks as selected the circuits whose gates produced laps with distance.
        List<ICircuitModel> iCircuitModels = Identify(parsedData);
        var (fileStartFinish, fileEnd) = PrepareSessionStartFinish(parsedData);
        // The candidates are the circuits Identify left unselected.
        List<ICircuitModel> selectableCircuits = iCircuitModels.Where(i => i.IsSelected == false).ToList();
        ICircuitModel? circuitToSelect = null;
        if (fileStartFinish is not null && selectableCircuits.Count > 0)
        {
            // Each candidate's first original split is compared with the file's start/finish;
            // First throws if a candidate has no splits.
            circuitToSelect = selectableCircuits.FirstOrDefault(i => i.OriginalSplits.First().SplitPointIsNear(fileStartFinish));
        }

        if (circuitToSelect is null)
        {
            // Falls back to the first candidate; the result is null when there are no candidates.
            circuitToSelect = selectableCircuits.FirstOrDefault();
        }

        foreach (ICircuitModel iCircuitModel in iCircuitModels)
        {
            // Afterwards only the chosen circuit is selected, and if none was chosen, every flag
            // is cleared.
            iCircuitModel.IsSelected = iCircuitModel == circuitToSelect;
        }

        return (iCircuitModels, fileStartFinish, fileEnd);
    }

    /// <summary>
    /// Mark lap sectors.
    /// </summary>
    /// <param name="splits"></param>
    /// <param name="iLapModels"></param>
    public void MarkSectors(List<SplitPoint> splits, List<ILapModel> iLapModels)
    {
        // For each lap, one sample index is found for each split by taking the sample nearest that
        // gate within the search window.
        foreach (ILapModel iLapModel in iLapModels)
        {
            int startIndex = 0;
            // There is one slot per split plus a final slot for the lap's last sample.
            int[] ints = new int[splits.Count + 1];

            for (int i = 0; i < splits.Count; i++)
            {
                // Each search starts past the previous split's result, so later splits are looked
                // for further along the lap.
                Range iRange = (startIndex + 1)..;

                List<(ISampleModel iSampleModel, double distanceInMetres)> valueTuples = [.. iLapModel.SampleModels.Take(iRange).Select(j => (j, j.Position.GetDistanceInMetresFromSplit(splits[i])))];

                double currentSmallestDistance = double.MaxValue;
                for (int j = 0; j < valueTuples.Count; j++)
                {
                    // Because equal distances are skipped, a tie keeps the earlier sample.
                    if (valueTuples[j].distanceInMetres >= currentSmallestDistance)
                    {
                        continue;
                    }

                    currentSmallestDistance = valueTuples[j].distanceInMetres;
                    ints[i] = j + startIndex + 1;
                }

                // If the window holds no samples, ints[i] stays 0 and the next search restarts
                // near the lap's start.
                startIndex = ints[i];
            }

            // The final slot is always the lap's last sample index, which is -1 for a lap with no
            // samples.
            ints[splits.Count] = iLapModel.SampleModels.Count - 1;
            iLapModel.SectorIndices = ints;
        }
    }
}
