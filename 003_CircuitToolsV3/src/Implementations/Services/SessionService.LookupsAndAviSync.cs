using System.Globalization;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using System.IO.Abstractions;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService : ServiceBase, ISessionService
{
    /// <summary>
    /// Returns the Session View model that should contain a lap with the given key.
    /// </summary>
    /// <param name="lapKey">Key of lap to search for</param>
    /// <returns>Parent Session View Model or null if not found</returns>
    public ISessionViewModel? GetSessionViewModelForLapKey(string? lapKey)
    {
        // If we have a multi session, return a reference to the session that includes the Ideal Lap as at least one of its laps
        if (lapKey.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsViewModel.SessionViewModels.FirstOrDefault(x =>
                x.LapViewModels.Count > 0 &&
                x.LapViewModels.Any(y => new[] { -3L, -2L, -1L }.Contains(y.LapNumber)));
        }

        // Search for a matching Session View Model
        var matchingSessionViewModel =
            sessionsViewModel.SessionViewModels.FirstOrDefault(x => string.Equals(x.Key, lapKey, StringComparison.InvariantCultureIgnoreCase)) ??
            sessionsViewModel.SessionViewModels.FirstOrDefault(x => string.Equals(x.WholeSessionViewModel?.Key, lapKey, StringComparison.InvariantCultureIgnoreCase)) ??
            sessionsViewModel.SessionViewModels.FirstOrDefault(x => string.Equals(x.IdealLapViewModel?.Key, lapKey, StringComparison.InvariantCultureIgnoreCase));

        return matchingSessionViewModel;
    }

    /// <summary>
    /// Returns the Parent Session Model and Lap Model for the particular Key is possible.
    /// </summary>
    /// <param name="lapKey">Key for Lap to search</param>
    /// <returns>Session and Lap model not null if results found, null otherwise</returns>
    public (ISessionModel? sessionModel, ILapModel? lapModel) GetSessionModelAndLapModelMatchingKey(
        string? lapKey)
    {
        if (sessionsModel.SessionModels.Any() is not true)
        {
            return default;
        }

        if (lapKey.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            var multiLapKey = lapKey.TrimToken("|Multi");
            var idealLapSession = sessionsModel.SessionModels.FirstOrDefault(x => x.Key.StartsWith(multiLapKey));
            var idealLap = sessionsModel.IdealLapModel;
            if (idealLap is not null)
            {
                idealLap.LapNumber = -2;
                idealLap.Key = lapKey!;
            }

            return idealLap is not null ? (idealLapSession, idealLap) : default;
        }

        var sessionModel =
            sessionsModel.SessionModels.FirstOrDefault(x => x.LapModels.Any(y => y.Key == lapKey)) ??
            sessionsModel.SessionModels.FirstOrDefault(x => x.Key == lapKey) ??
            sessionsModel.SessionModels.FirstOrDefault(x => x.WholeSessionModel?.Key == lapKey) ??
            sessionsModel.SessionModels.FirstOrDefault(x => x.IdealLapModel?.Key == lapKey);

        if (sessionModel is null)
        {
            if (string.Equals(sessionsModel.IdealLapModel?.Key, lapKey))
            {
                return (null, sessionsModel.IdealLapModel);
            }
        }

        if (sessionModel is null) return default;

        var lapModel = sessionModel.LapModels.FirstOrDefault(y => y.Key == lapKey) ??
                       (string.Equals(sessionModel.IdealLapModel?.Key, lapKey)
                           ? sessionModel.IdealLapModel
                           : null);
        lapModel ??= (string.Equals(sessionModel.WholeSessionModel?.Key, lapKey)
            ? sessionModel.WholeSessionModel
            : null);

        return lapModel is not null ? (sessionModel, lapModel) : default;
    }

    /// <summary>
    /// Returns Lap View Model and Session View model for a given key
    /// </summary>
    /// <param name="key">Lap Key to search for</param>
    /// <returns>View Model result</returns>
    public (ISessionViewModel?, ILapViewModel?)
        GetSessionViewModelAndLapViewModelMatchingKey(string key)
    {
        var session = sessionsViewModel.SessionViewModels.FirstOrDefault(x => string.Equals(x.Key, key)) ??
                      sessionsViewModel.SessionViewModels.FirstOrDefault(x =>
                          string.Equals(x.IdealLapViewModel?.Key, key));
        if (session is null) return default;

        var lap = session.LapViewModels.FirstOrDefault(x => string.Equals(x.Key, key)) ??
                  session.IdealLapViewModel;
        return lap is not null ? (session, lap) : default;
    }

    /// <summary>
    /// Returns the Lap Model for the given key.
    /// </summary>
    /// <param name="key">Lap Key to search for</param>
    /// <returns>Lap Model or null if not found</returns>
    public ILapModel? GetLapModel(string? key)
    {
        if(string.IsNullOrEmpty(key))
        {
            return null;
        }

        var sessionKeys = sessionsModel.SessionModels.Select(x => x.Key);
        if (sessionKeys.Any(x => key.StartsWith(x)) is not true)
        {
            return null;
        }

        if (key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsModel.IdealLapModel;
        }
        
        if (key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsModel.SessionModels.FirstOrDefault(x => x.Key == key.TrimToken("|All"))?.WholeSessionModel;
        }

        if (key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsModel.SessionModels.FirstOrDefault(x => x.IdealLapModel?.Key == key)?.IdealLapModel;
        }
        return sessionsModel.SessionModels.SelectMany(x => x.LapModels)
            .FirstOrDefault(x => x.Key == key);
    }

    /// <summary>
    /// Returns the lap view model for the given key.
    /// </summary>
    public ILapViewModel? GetLapViewModel(string key)
    {
        if (key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsViewModel.IdealLapViewModel;
        }

        if (key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsViewModel.SessionViewModels.FirstOrDefault(x => x.Key == key.TrimToken("|All"))?.WholeSessionViewModel;
        }

        if (key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase))
        {
            return sessionsViewModel.SessionViewModels.Where(x => string.IsNullOrEmpty(x.WholeSessionViewModel?.Key))
                .Select(x => x.IdealLapViewModel).FirstOrDefault(x => x?.Key == key);
        }

        return sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).FirstOrDefault(x => x.Key == key);
    }

    /// <summary>
    /// Gets the lap model and lap view model, based on the specified key.
    /// </summary>
    /// <param name="key">The key associated with the lap models.</param>
    /// <returns>Lap Model, Lap View Model</returns>
    public (ILapModel?, ILapViewModel?) GetLapModelAndLapViewModelMatchingKey(string key)
    {
        return (GetLapModel(key), GetLapViewModel(key));
    }

    /// <summary>
    /// Returns the Reference Lap Model and View Model if found
    /// </summary>
    /// <returns>Result (or default)</returns>
    public (ILapModel? iLapModel, ILapViewModel? iLapViewModel) GetReferenceLapModelAndViewModel()
    {
        if (sessionsViewModel.SessionViewModels.Any() is not true)
        {
            return default;
        }

        // In All mode, use the whole session of the selected session
        if (generalSettingsModel.SessionMode == SessionMode.All)
        {
            var selectedSession = GetSelectedSession();
            var wholeSessionModelAndViewModel = selectedSession?.GetWholeSessionModelAndViewModel();
            if (wholeSessionModelAndViewModel.HasValue)
            {
                return (wholeSessionModelAndViewModel.Value.Item1, wholeSessionModelAndViewModel.Value.Item2);
            }
        }

        var lapViewModel =
            sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).FirstOrDefault(z => z.IsReferenceLap) ??
            (sessionsViewModel.ReferenceLapViewModel is { IsReferenceLap: true } ? sessionsViewModel.ReferenceLapViewModel : null);

        return lapViewModel is null
            ? default
            : (GetSessionModelAndLapModelMatchingKey(lapViewModel.Key).lapModel, lapViewModel);
    }

    private static List<double> GetAviSyncOffsets(ref MelmevoDataFile.ParsedData iParsedData)
    {
        // CAN channel names come from the configuration beside the file, with or without video.
        var attributes = new HdLiteMetadataMapper(new FileSystem());
        attributes.ApplyCanSignalMetadata(ref iParsedData);

        if (iParsedData.Data.AviFiles == null || iParsedData.Details.LineCount <= 0 ||
            iParsedData.CalculatedData.ElapsedTimeSeconds == null || iParsedData.CalculatedData.ElapsedTimeSeconds.Count == 0)
        {
            return new List<double>();
        }

        NormalizeFileIndexFromOne(ref iParsedData);
        ClearLateSyncTimes(ref iParsedData);
        ShiftSyncTimesForComments(ref iParsedData);

        return ComputeAviSyncOffsets(ref iParsedData);
    }

    #region Helper functions for Sync Offset

    /// <summary>
    /// Obtain offset, list from Avi Files
    /// </summary>
    /// <param name="iParsedData">Parsed data holding the AVI file information</param>
    /// <returns>Offset for each file index</returns>
    private static List<double> ComputeAviSyncOffsets(ref MelmevoDataFile.ParsedData iParsedData)
    {
        // We anchor our offset at the first sync time
        var startFileIndex = iParsedData.Data.AviFiles.SyncTime.First();
        var anchorElapsedTimeSeconds = startFileIndex.ToDouble(CultureInfo.InvariantCulture);

        var maxFileIndex = iParsedData.Data.AviFiles.FileIndex.Max();
        var offsetList = new double[(int)maxFileIndex + 1];
        for (var i = 1; i <= (int)maxFileIndex; i++)
        {
            var index = iParsedData.Data.AviFiles.FileIndex.FindIndex(x => (int)x == i);
            if (index < 0)
            {
                offsetList[i] = 0.0;
                anchorElapsedTimeSeconds = 0.0; // Set the offset base again
            }
            else
            {
                offsetList[i] = (int)iParsedData.Data.AviFiles.SyncTime[index] - anchorElapsedTimeSeconds;
            }
        }

        return offsetList.ToList();
    }

    /// <summary>
    /// Handle AviFile Start Numbers that are not equal to 1
    /// </summary>
    private static void NormalizeFileIndexFromOne(ref MelmevoDataFile.ParsedData iParsedData)
    {
        // Handle the case when the AVI files do not start at 1
        var minFileIndex = iParsedData.Data.AviFiles.FileIndex.Min();
        if ((int)minFileIndex is 1)
        {
            return;
        }

        var offset = 1 - (int)minFileIndex;
        // Shift the indexes
        for (var i = 0; i < iParsedData.Data.AviFiles.FileIndex.Count; i++)
        {
            var newIndex = iParsedData.Data.AviFiles.FileIndex[i];
            iParsedData.Data.AviFiles.FileIndex[i] = (AviData)((int)newIndex + offset);
        }
    }

    /// <summary>
    /// Marks the sync times at the start of the file that lie after the earliest sync time
    /// found in the first samples as invalid
    /// </summary>
    private static void ClearLateSyncTimes(ref MelmevoDataFile.ParsedData iParsedData)
    {
        var maximumElapsedTimeSeconds = (int)Math.Max(iParsedData.Details.LogRateHz, 10.0);
        var sampleCount = Math.Min(5 * maximumElapsedTimeSeconds, iParsedData.Data.AviFiles.SyncTime.Count);
        var (firstValidLocalDateTimeAfterStart, indexOfValidDateTime) = iParsedData.Data.AviFiles.SyncTime.Take(sampleCount)
            .Select((syncMark, index) => (syncMark, index)).OrderBy(dateIndex => dateIndex)
            .FirstOrDefault();

        for (var j = 0; j < indexOfValidDateTime; ++j)
        {
            if ((int)iParsedData.Data.AviFiles.SyncTime[j] <= (int)firstValidLocalDateTimeAfterStart)
            {
                continue;
            }

            iParsedData.Data.AviFiles.SyncTime[j] = new(-1);
        }
    }

    /// <summary>
    /// When the comments show IR video phase -17, the sync times are moved back accordingly
    /// </summary>
    private static void ShiftSyncTimesForComments(ref MelmevoDataFile.ParsedData iParsedData)
    {
        const int mediaSyncOffset = 350;
        if (!iParsedData.Details.Comments.Lines.Any(x => x.Contains("IR video phase", StringComparison.OrdinalIgnoreCase) && x.Contains("-17")))
        {
            return;
        }

        for (var i = 0; i < iParsedData.Data.AviFiles.SyncTime.Count; i++)
        {
            var syncTimeAtIndex = iParsedData.Data.AviFiles.SyncTime[i];
            if ((int)syncTimeAtIndex < 0)
            {
                continue;
            }

            var syncMarkAtIndex = (int)syncTimeAtIndex - mediaSyncOffset;
            syncMarkAtIndex = Math.Max(0, syncMarkAtIndex);

            iParsedData.Data.AviFiles.SyncTime[i] = new Melmevo.DataSource.AviData(syncMarkAtIndex);
        }
    }

    #endregion

    /// <summary>
    /// Set Sector Number based on the specified Sample Index.
    /// </summary>
    public void SetSectorNumber(int sampleIndex)
    {
        var lapNumberChannelName = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

        if (generalSettingsModel.SessionMode == SessionMode.All)
        {
            sessionsViewModel.CurrentSector = -1; // Set to -1 to indicate All mode
            var sessionModel = sessionsModel.SessionModels[0].WholeSessionModel;
            var sessionViewModels = sessionsViewModel.SessionViewModels[0];
            var lapNumber = sampleIndex < 0 || sampleIndex >= sessionModel.SampleModels.Count
                ? 0
                : (int)sessionModel.SampleModels[sampleIndex].GetChannelValue(lapNumberChannelName);

            if (sessionsViewModel.CurrentLap != lapNumber)
            {
                foreach (var lapViewModel in sessionViewModels.LapViewModels)
                {
                    lapViewModel.IsHighlighted = lapViewModel.LapNumber == lapNumber;
                }

                sessionsViewModel.CurrentLap = lapNumber;
            }

            return;
        }

        // In multi-lap mode, we must be using the Reference Lap to set the sector (if we also have a Selected Lap)
        if (sessionsViewModel.ReferenceLapViewModel is null)
        {
            return;
        }

        var lapModel = GetSessionModelAndLapModelMatchingKey(sessionsViewModel.ReferenceLapViewModel.Key).lapModel;
        if (lapModel is null)
        {
            return;
        }

        var sampledSampleIndex = Math.Clamp(sampleIndex, 0, lapModel.SampleModels.Count - 1);
        var sample = lapModel.SampleModels[sampledSampleIndex];

        var sectorValue = sample.GetChannelValue(lapNumberChannelName);
        if (double.IsNaN(sectorValue))
        {
            sectorValue = 1;
        }

        sessionsViewModel.CurrentSector = Convert.ToInt32(sectorValue);
    }

    /// <summary>
    /// Returns the Lap Models across all Sessions that match the lap view models with a positive lap number,
    /// together with those lap view models
    /// </summary>
    /// <returns>List of matching Lap Models for first return, and list of lap view models as second result</returns>
    public (List<ILapModel>, List<ILapViewModel>) GetAllSelectedLapModelsAndLapViewModels()
    {
        var viewModelLaps =
            sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).Where(x => x.LapNumber > 0)
                .ToList();

        var keys = viewModelLaps.Select(x => x.Key).ToList();
        return (sessionsModel.SessionModels.SelectMany(x => x.LapModels).Where(x => keys.Contains(x.Key)).ToList(), viewModelLaps);
    }
}
