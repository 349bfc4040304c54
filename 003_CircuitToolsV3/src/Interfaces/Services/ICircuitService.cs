/*
 * Finds circuits near a latitude and longitude, and builds lap data from parsed data, either
 * unaided or from given start/finish and finish split points. It also locates the fastest sample
 * and reports the circuit database version.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using static Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;
public interface ICircuitService
{
    int FindIndexOfFastestSample(ParsedData parsedData);
    List<ICircuitModel> GetCircuitsNear(double latitude, double longitude, bool includeCombos = false);
    LapData GetLapData(ParsedData parsedData);
    LapData GetLapData(ParsedData parsedData, SplitPoint startFinish, SplitPoint finish);
    string GetCircuitDatabaseVersionString();
    (string VersionNumber, string CreatedDate, string PopulatedCircuits) GetCircuitDatabaseVersion();
}
