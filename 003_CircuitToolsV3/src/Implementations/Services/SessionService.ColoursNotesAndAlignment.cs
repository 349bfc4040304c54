// Members of ISessionService that the SessionService.Core/.SessionCreation/.LookupsAndAviSync/.LapsAndSplits set lacks, joined from SessionService.cs,
// SessionService.2.cs and SessionService.3.cs (left out of the build; fields renamed to the set's), and the
// helpers the set calls that no file of the first commit holds; the alignment to the reference lap is
// joined from SessionService.7.cs.
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using Melmevo.DataSource;
using static Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService
{
    /// <summary>
    /// The name the ideal lap is shown under; the session holding a multi-session ideal lap has a key
    /// ending with it.
    /// </summary>
    private static string IdealLapDisplayName => Resources.Ideal ?? string.Empty;

    /// <summary>
    /// Get the session model of the session that is the reference session, ie, the fastest.
    /// </summary>
    public ISessionModel GetReferenceSessionModel()
        => GetSessionModelsOrderedByPace().FirstOrDefault();

    /// <summary>
    /// Assign a colour from the colour pool based on the index of the session, cycling through the
    /// pool again when all colours have been used.
    /// </summary>
    public Color GetSessionDisplayColour(ISessionModel iSessionModel)
    {
        string[] colours = GetColourPool();
        int sessionColourIndex = Math.Max(0, GetSessionColourIndex(iSessionModel));
        string hex = colours[sessionColourIndex % colours.Length];
        return (Color)ColorConverter.ConvertFromString(hex);
    }

    public int GetSessionColourIndex(ISessionModel iSessionModel)
    {
        // A session is matched by DisplayName; with no match its index in the model list is used,
        // which is -1 when it is absent.
        int colourIndex = GetSessionModelsOrderedByPace().FindIndex(sessionModel => sessionModel.DisplayName == iSessionModel.DisplayName);
        return colourIndex >= 0 ? colourIndex : sessionsModel.SessionModels.IndexOf(iSessionModel);
    }

    public List<ISessionModel> GetSessionModelsOrderedByPace()
    {
        List<ISessionModel> iSessionModels = sessionsModel.SessionModels;
        List<ISessionModel> sessionModels = new();
        // Sessions with a best lap are listed fastest first, and those returning -1 follow in
        // their original order.
        sessionModels.AddRange(iSessionModels.Where(i => GetBestLapDuration(i) != -1).OrderBy(i => GetBestLapDuration(i)));
        sessionModels.AddRange(iSessionModels.Where(i => GetBestLapDuration(i) == -1));
        return sessionModels;
    }

    /// <summary>
    /// Duration of the session's fastest finished lap, or -1 when it has none.
    /// </summary>
    private static double GetBestLapDuration(ISessionModel iSessionModel)
    {
        var durations = iSessionModel.LapModels
            .Where(l => !l.IsUnfinishedLap && !l.IsWholeSession() && l.Duration > 0)
            .Select(l => l.Duration)
            .ToList();
        return durations.Count > 0 ? durations.Min() : -1;
    }

    /// <summary>
    /// The dark theme uses IConstants.DarkColours, and every other theme uses IConstants.Colours.
    /// </summary>
    private string[] GetColourPool()
        => generalSettingsModel.Theme == AppTheme.Dark ? IConstants.DarkColours : IConstants.Colours;

    /// <summary>
    /// Runs in two passes. The first fills this session's unpinned notes from other sessions. The
    /// second pushes every pinned note, borrowed ones included, onto same-id notes in the other
    /// sessions.
    /// </summary>
    public void PropagateCircuitNoteLabelOverrides(ISessionModel sessionModel)
    {
        if (sessionModel.CircuitNotes == null || (sessionModel.CircuitNotes.Count <= 0 && sessionsModel.SessionModels.Count == 0))
        {
            return;
        }
        for (int num = 0; num < sessionModel.CircuitNotes.Count; num++)
        {
            CircuitNote circuitNote = sessionModel.CircuitNotes[num];
            if (circuitNote.LabelLat.HasValue && circuitNote.LabelLon.HasValue)
            {
                continue;
            }
            (double, double)? anchor = LookupLabelAnchorAcrossSessions(circuitNote.Id, sessionModel);
            if (anchor.HasValue)
            {
                sessionModel.CircuitNotes[num] = circuitNote with
                {
                    LabelLat = anchor.Value.Item1,
                    LabelLon = anchor.Value.Item2
                };
            }
        }
        foreach (CircuitNote circuitNote2 in sessionModel.CircuitNotes)
        {
            if (circuitNote2.LabelLat.HasValue && circuitNote2.LabelLon.HasValue)
            {
                foreach (ISessionModel sessionModel2 in sessionsModel.SessionModels)
                {
                    if (sessionModel2 != sessionModel)
                    {
                        ApplyPinAnchor(sessionModel2, circuitNote2.Id, circuitNote2.LabelLat.Value, circuitNote2.LabelLon.Value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first other session, in load order, whose note with this id has both
    /// coordinates. A null or empty id gives null.
    /// </summary>
    private (double lat, double lon)? LookupLabelAnchorAcrossSessions(string noteId, ISessionModel excluding)
    {
        if (string.IsNullOrEmpty(noteId))
        {
            return null;
        }
        foreach (ISessionModel sessionModel in sessionsModel.SessionModels)
        {
            if (sessionModel != excluding && sessionModel.CircuitNotes != null)
            {
                CircuitNote circuitNote = sessionModel.CircuitNotes.FirstOrDefault(n => n.Id == noteId);
                if (circuitNote != null && circuitNote.LabelLat.HasValue && circuitNote.LabelLon.HasValue)
                {
                    return (lat: circuitNote.LabelLat.Value, lon: circuitNote.LabelLon.Value);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only the first note with a matching id is touched, and a label that is already pinned is
    /// never overwritten.
    /// </summary>
    private static void ApplyPinAnchor(ISessionModel target, string noteId, double labelLat, double labelLon)
    {
        if (target.CircuitNotes == null)
        {
            target.CircuitNotes = new List<CircuitNote>();
        }
        for (int num = 0; num < target.CircuitNotes.Count; num++)
        {
            CircuitNote circuitNote = target.CircuitNotes[num];
            if (!string.Equals(circuitNote.Id, noteId, StringComparison.Ordinal))
            {
                continue;
            }
            if (!circuitNote.LabelLat.HasValue || !circuitNote.LabelLon.HasValue)
            {
                target.CircuitNotes[num] = circuitNote with
                {
                    LabelLat = labelLat,
                    LabelLon = labelLon
                };
            }
            break;
        }
    }

    /// <summary>
    /// Builds the laps of a session again from its parsed data: a new session model under the same
    /// key, name and gates, its laps cut by the lap service and its ideal lap made from them.
    /// </summary>
    private ISessionModel ImportAVBOrAVD(ParsedData parsedData, string displayName, int sessionIndex)
    {
        ISessionModel existing = sessionsModel.SessionModels.FirstOrDefault(s => s.DisplayName == displayName);
        ISessionModel iSessionModel = IServiceHelper.GetService<ISessionModel>();
        iSessionModel.Key = existing?.Key ?? parsedData.Details.TheFile.FullName;
        iSessionModel.DisplayName = displayName;
        iSessionModel.SampleRate = Convert.ToInt32(parsedData.Details.LogRateHz);
        iSessionModel.FileStartFinish = existing?.FileStartFinish;
        iSessionModel.FileFinish = existing?.FileFinish;

        ILapService iLapService = IServiceHelper.GetService<ILapService>();
        iLapService.CreateLaps(iSessionModel, parsedData, out _, out _, suppressFailureNotification: true);
        if (iSessionModel.LapModels.Count > 0 && generalSettingsModel.AutogenerateIdealLap)
        {
            iSessionModel.IdealLapModel = iLapService.CreateIdealLap(sessionIndex).iLapModel;
        }
        return iSessionModel;
    }

    /// <summary>
    /// Fills the graph's channel list with the names of the channels the loaded sessions hold.
    /// </summary>
    private void GenerateChannelChartNames()
        => IServiceHelper.GetService<IGraphService>().SetAvailableChannels();

    /// <summary>
    /// Gives every lap fresh alignment and delta channels sized to its samples, so every lap is
    /// aligned from the start of its data until the reference lap is compared with it.
    /// </summary>
    private void SetGlobalAlignment()
    {
        foreach (ISessionModel iSessionModel in sessionsModel.SessionModels)
        {
            foreach (ILapModel iLapModel in iSessionModel.LapModels)
            {
                iLapModel.ResetAlignmentChannels();
            }
        }
    }

    /// <summary>
    /// Marks the sectors of every lap of every session with the given split points, then gives the
    /// sectors their colours.
    /// </summary>
    private async Task GenerateTelemetryDataOnLaps(List<SplitPoint> splitPoints)
    {
        await Task.Run(() =>
        {
            foreach (ISessionModel iSessionModel in sessionsModel.SessionModels)
            {
                MarkSectors(splitPoints, iSessionModel.LapModels);
            }
        }).ConfigureAwait(true);

        AssignColoursToSectors();
    }

    /// <summary>
    /// Aligns every lap and ideal lap to the reference lap by position and fills their Delta channel,
    /// then lists the Delta channel in the graph's calculated channels when it is missing (joined from
    /// SessionService.7.cs).
    /// </summary>
    private async Task AlignLapsToReferenceLapAsync(ILapModel referenceLapModel)
    {
        List<ILapModel> lapModels = sessionsModel.SessionModels
            .SelectMany(s => s.LapModels.Append(s.IdealLapModel))
            .Append(sessionsModel.IdealLapModel)
            .OfType<ILapModel>().ToList();

        // In SessionMode.All, alignment is always time-based, whatever mode the graph is in.
        GraphMode graphMode = generalSettingsModel.SessionMode == SessionMode.All ? GraphMode.Time : generalSettingsModel.GraphMode;

        await Task.Run(() =>
        {
            IServiceHelper.GetService<ILapAlignment>().AlignLaps(lapModels, referenceLapModel, 0, (double)Global.Instance.GateWidthMetres, graphMode);
            UpdateLapDeltasForGraphView(referenceLapModel, lapModels);
        });

        await InvokeOnUiThreadAsync(() =>
        {
            string deltaChannelName = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;
            IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
            MelmevoChannel? deltaChannel = null;
            if (iGraphViewModel.ChannelListRoot.GetChannels().Any(c => string.Equals(c.Channel.Channel.Name, deltaChannelName, StringComparison.CurrentCultureIgnoreCase))
                || !(sessionsModel.SessionModels.MaxBy(s => s.LapModels.Count)?.CalculatedChannels.TryGetValue(deltaChannelName, out deltaChannel) ?? false)
                || deltaChannel is null)
            {
                return;
            }

            string calculatedSectionName = ChannelTypes.Calculated.LocalizedString();
            LibrarySectionModel? calculatedSection = iGraphViewModel.ChannelListRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, calculatedSectionName));
            if (calculatedSection is null)
            {
                return;
            }

            LibraryChannelModel calculatedChannel = LibraryChannelModel.Create(new ChannelWrapper(deltaChannel));
            calculatedSection.Children.Add(calculatedChannel);

            // A delta channel the user saved among the selected channels is checked again, at its saved graph index.
            var savedChannel = IServiceHelper.GetService<IChannelSettingsModel>().SelectedChannels
                .FirstOrDefault(c => string.Equals(c.ChannelName, deltaChannelName, StringComparison.CurrentCultureIgnoreCase) && string.Equals(c.GroupName, nameof(ChannelTypes.Calculated), StringComparison.OrdinalIgnoreCase));
            if (savedChannel is not null)
            {
                calculatedChannel.IsChecked = true;
                calculatedChannel.Channel.IsChecked = true;
                calculatedChannel.Channel.GraphIndex = savedChannel.GraphIndex;
            }
        });
    }
}
