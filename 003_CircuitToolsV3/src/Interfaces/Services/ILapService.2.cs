/*
 * Splits a session's parsed data into laps, with out flags for whether a whole-session lap was
 * made and whether valid GPS data was missing. It also computes sector times from split points and
 * builds an ideal lap, returning it with its (session, lap) sources; either result may be null.
 */
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;
public interface ILapService
{
    void CreateLaps(ISessionModel iSessionModel, ParsedData iParsedData, out bool wholeSessionCreated, out bool noValidGpsData, bool suppressFailureNotification = false);
    void CalculateSectorTimes(ILapModel iLapModel, List<SplitPoint> splitPoints);
    (ILapModel? idealLap, List<(int, int)>? identifiedLaps) CreateIdealLap(int? sourceSessionIndex = null, List<(int sourceSessionIndex, int sourceLapIndex)>? customSessionsAndLaps = null);
    void CreateWholeSessionLapModel(ISessionModel iSessionModel, ParsedData parsedData, out bool noValidGpsData);
}
