/*
 * Looks up sessions, their view models, video start times and selection counts in the shared model
 * and view-model collections, matching entries by session or lap key.
 */
namespace CircuitToolsV3.Implementations.Services;

public partial class SessionService
{
    /// <summary>
    /// Retrieve all session models.
    /// </summary>
    /// <returns></returns>
    public List<ISessionModel> GetAllSessionModels()
        => ame.SessionModels;

    /// <summary>
    /// Get AVI start times.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public List<double> GetAviTimesFromSessionContainingLap(string key)
    {
        // Keys ending in the Multi token use the start times shared by all sessions.
        if (key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase))
        {
            return ame.AviStartTimes;
        }

        bool isIdeal = key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase);

        // In single-driver mode the key is a lap key, so the session owning a lap with that key is
        // returned, and the virtual best lap is searched only for Ideal keys. In multi-driver mode
        // the key is a session key. No match gives an empty list.
        return amd.SessionMode == SessionMode.SingleDriver
            ? ame.SessionModels.FirstOrDefault(_ => _.LapModels.Concat<ILapModel>(_.VirtualBestLapModel is not null && isIdeal ? [_.VirtualBestLapModel] : []).Any(i => i.Key == key))?.AviStartTimes ?? []
            : ame.SessionModels.FirstOrDefault(_ => _.Key == key)?.AviStartTimes ?? [];
    }

    /// <summary>
    /// Retrieve the selected session model.
    /// </summary>
    /// <returns></returns>
    public ISessionModel? GetSelectedSession()
    {
        // Only the first selected session view model counts; the result is null when nothing is
        // selected or its key has no model.
        ISessionViewModel? iSessionViewModel = amf.SessionViewModels.FirstOrDefault(_ => _.IsSelected);
        if (iSessionViewModel is not null)
        {
            ISessionModel? iSessionModel = GetAllSessionModels().FirstOrDefault(_ => _.Key == iSessionViewModel.SessionKey);
            if (iSessionModel is not null)
            {
                return iSessionModel;
            }
        }

        return null;
    }

    /// <summary>
    /// Retrieve the session model and view model for the given session key.
    /// </summary>
    /// <param name="sessionKey"></param>
    /// <returns></returns>
    public (ISessionModel? iSessionModel, ISessionViewModel? iSessionViewModel) GetSessionModelAndSessionViewModelMatchingKey(string sessionKey)
    {
        // Each half of the pair is null on its own when its collection lacks the key.
        ISessionModel? iSessionModel = ame.SessionModels.FirstOrDefault(i => i.Key == sessionKey);
        ISessionViewModel? iSessionViewModel = amf.SessionViewModels.FirstOrDefault(i => i.SessionKey == sessionKey);
        return (iSessionModel, iSessionViewModel);
    }

    /// <summary>
    /// Determine the number of selected laps across all sessions.
    /// </summary>
    /// <returns></returns>
    public int GetSelectedLapCount()
        => amf.SessionViewModels.SelectMany(i => i.LapViewModels).Count(i => i.IsSelected)
            + amf.SessionViewModels.Count(i => i.IsSelected)
            + (amf.IdealLapViewModel?.IsSelected == true ? 1 : 0);
}
