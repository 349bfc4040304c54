using System.Collections.Generic;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;

public interface ILapService
{
    void CreateLaps(ISessionModel iSessionModel, ParsedData iParsedData, out bool wholeSessionCreated, out bool noValidGpsData, bool suppressFailureNotification = false);
    void CalculateSectorTimes(ILapModel iLapModel, List<SplitPoint> splitPoints);
    (ILapModel lapModel, List<(int, int)> idealLapSources) CreateIdealLap(int? sourceSessionIndex = null, List<(int sessionKey, int lapNumber)> customSessionsAndLaps = null);

    /// <summary>
    /// Creates or updates a whole-session lap model for a session.
    /// </summary>
    /// <param name="iSessionModel">The session model</param>
    /// <param name="parsedData">The parsed data for the session</param>
    /// <param name="noValidGpsData">Output parameter indicating if GPS data is invalid</param>
    void CreateWholeSessionLapModel(ISessionModel iSessionModel, ParsedData parsedData, out bool noValidGpsData);
}
