using System.Collections.Generic;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.FileRoutines.MelmevoDataFile;

namespace CircuitToolsV3.Interfaces.Services;

public interface ICircuitService
{
    /// <summary>
    /// Finds the index of the fastest sample/record in the parsed data based on VSpd or Speed.
    /// Use the select index for SplitPoint
    /// This method searches through the provided data samples, calculates the speed, and determines the index
    /// of the sample with the highest speed while ensuring the sample rate is above 9Hz.
    /// </summary>
    /// <param name="parsedData">The parsed data containing sample and record information.</param>
    /// <returns>The index of the fastest sample, or -1 if no valid sample is found.</returns>
    public int FindIndexOfFastestSample(ParsedData parsedData);

    /// <param name="latitude">The latitude of the current location.</param>
    /// <param name="longitude">The longitude of the current location.</param>
    /// <param name="includeCombos">
    /// True to include combo circuits which are common in formula 1. List will be ordered by distance and ISCombo.
    /// False to exclude them.
    /// </param>
    /// <returns>Returns a list of circuits near the current location.</returns>
    List<ICircuitModel> GetCircuitsNear(double latitude, double longitude, bool includeCombos = false);

    LapData GetLapData(ParsedData parsedData);

    /// <summary>
    /// Gets the lap data for the specified parsed data, start/finish point, and finish split point.
    /// </summary>
    /// <param name="parsedData">The parsed data containing the data points of the session</param>
    /// <param name="startFinish">The start/finish point of the session. If null, then defaults to VBox Default</param>
    /// <param name="finish">The finish split point of the session. If null, then then defaults to VBox Default</param>
    /// <returns>The lap data, including the number of laps, lap distances, sector distances, sector ticks, and custom sector distances (if applicable).</returns>
    LapData GetLapData(ParsedData parsedData, SplitPoint startFinish, SplitPoint finish);

    /// <summary>
    /// Gets the version of the circuit database.
    /// </summary>
    /// <returns>The version of the circuit database.</returns>
    string GetCircuitDatabaseVersionString();

    /// <summary>
    /// Gets the version of the circuit database.
    /// </summary>
    /// <returns>A tuple containing the major, minor, and build parts of the database version.</returns>
    (string major, string minor, string build) GetCircuitDatabaseVersion();
}
