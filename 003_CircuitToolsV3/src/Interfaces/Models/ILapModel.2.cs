/*
 * Declares one lap: its sample lists, duration, distance, sector indices and sector times,
 * alignment and delta channels, sample timing, elapsed start and end, and its owning session. It
 * also declares two parameterless void methods, Recalculate and UpdateSampleModels.
 */
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Models;

public interface ILapModel
{
    string Key { get; set; }
    /// <summary>
    /// SampleModels and AlignmentSampleModels are get-only, so callers can change the lists'
    /// contents but cannot replace the list objects.
    /// </summary>
    List<ISampleModel> SampleModels { get; }
    List<ISampleModel> AlignmentSampleModels { get; }
    double Duration { get; set; }
    double Distance { get; set; }
    List<string> VideoFilenames { get; set; }
    int LapNumber { get; set; }
    int[] SectorIndices { get; set; }
    List<double> SectorTimesSectorToSector { get; set; }
    List<double> SectorTimesStartToSector { get; set; }

    bool IsAligned { get; set; }
    List<double> AlignmentChannel { get; set; }

    List<double> DeltaChannel { get; set; }
    void Recalculate();

    /// <summary>
    /// Used to update the sample models to reflect an alignment point or garbage files corrections
    /// </summary>
    void UpdateSampleModels();

    double MaximumVelocity { get; set; }

    int SampleRate { get; set; }

    double SampleInterval { get; set; }

    bool IsUnfinishedLap { get; set; }

    double StartElapsed { get; set; }

    double EndElapsed { get; set; }

    ISessionModel Session { get; set; }
}
