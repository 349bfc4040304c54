/*
 * Holds lists of per-lap distance, time, start and end sample indices, and start and end elapsed
 * times. The lists are created empty and never replaced, though their contents can change.
 */
using System.Collections.Generic;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// A class that can be used to store the lap data.
/// </summary>
public class LapData
{
    internal readonly List<double> Distance;
    internal readonly List<double> Time;
    internal readonly List<int> StartIndex;
    internal readonly List<int> EndIndex;
    internal readonly List<double> StartElapsed;
    internal readonly List<double> EndElapsed;
    /// <summary>
    /// Stays −1 until set, which keeps it distinct from zero laps.
    /// </summary>
    internal int LapCount;

    internal LapData()
    {
        Distance = new List<double>();
        Time = new List<double>();
        StartIndex = new List<int>();
        EndIndex = new List<int>();
        StartElapsed = new List<double>();
        EndElapsed = new List<double>();
        LapCount = -1;
    }
}
