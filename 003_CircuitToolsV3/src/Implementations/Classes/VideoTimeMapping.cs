/*
 * Converts a millisecond position between the combined session timeline and the offset inside one
 * video file, in either direction. Each conversion shifts by the previous file's end time. In all
 * mode it also shifts by the summed AVI start times of the files from startFile through the
 * target. WithinFileToCombined reverses the same additions and subtractions.
 */
using System;
using System.Collections.Generic;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Video time maps combined-driver time and within-file time. Each video file covers
/// [start, end) of the AVI start times array (CSV "View Video At" is per-file; combined time is global).
/// </summary>
public static class VideoTimeMapping
{
  /// <summary>
  /// Maps combined driver time to within-file (per-file) video position.
  /// </summary>
  /// <param name="combinedTimeMs">Combined driver time in ms (e.g. from CSV).</param>
  /// <param name="fileIndex">Video file index (0..N-1).</param>
  /// <param name="startFile">First file index in current buffer (0 in "all" mode, else VideoFileIndex).</param>
  /// <param name="isAllMode">True when combining multiple video files.</param>
  /// <param name="aviStartTimesMs">AviStartTimes array (per file, ms).</param>
  /// <param name="combinedAviEndTimesMs">CombinedAviEndTimes ending time per file (ms). In all mode, only valid for fileIndex up to the number of loaded files.</param>
  /// <param name="combinedIsAbsoluteWithinFile">When true (single-file mode), combinedTimeMs is already absolute within that file (0 = file start). When false, combinedTimeMs is relative to aviStart.</param>
  public static long CombinedToWithinFile(
    long combinedTimeMs,
    int fileIndex,
    int startFile,
    bool isAllMode,
    IReadOnlyList<double> aviStartTimesMs,
    IReadOnlyList<double> combinedAviEndTimesMs,
    bool combinedIsAbsoluteWithinFile = false)
  {
    long startTime = isAllMode ? 0 : Convert.ToInt64(Math.Floor(aviStartTimesMs[fileIndex]));
    // In all mode startTime is 0, so nothing is subtracted here. A time equal to startTime is
    // mapped to zero unless the caller marks the time as already file-relative. Otherwise the start
    // is removed unless the caller marks the time as already file-relative.
    long result = combinedTimeMs == startTime && !combinedIsAbsoluteWithinFile ? 0 : combinedTimeMs - (combinedIsAbsoluteWithinFile ? 0 : startTime);

    int firstInBuffer = isAllMode ? startFile : 0;
    if (fileIndex <= firstInBuffer)
      return result;

    // Later files are measured from the previous file's combined end: with ends [10000], a
    // combined 12000 becomes 2000.
    result -= (long)combinedAviEndTimesMs[fileIndex - 1];

    if (!isAllMode)
      return result;

    for (int i = startFile; i < fileIndex; i++)
      result += (long)aviStartTimesMs[i];

    // Continuing with aviStart [500, 300] and startFile 0: 2000 + 500 + 300 = 2800 ms into file 1.
    result += (long)aviStartTimesMs[fileIndex];

    return result;
  }

  /// <summary>
  /// Maps within-file video time to combined driver time (inverse of <see cref="CombinedToWithinFile"/> for single-file per-file playback).
  /// </summary>
  public static long WithinFileToCombined(
    long withinFileTimeMs,
    int fileIndex,
    int startFile,
    bool isAllMode,
    IReadOnlyList<double> aviStartTimesMs,
    IReadOnlyList<double> combinedAviEndTimesMs)
  {
    if (isAllMode)
    {
      long combined = withinFileTimeMs;
      if (fileIndex > startFile)
      {
        // Reverses the all-mode branch above: 2800 + 10000 - 500 - 300 = 12000 for the same
        // example.
        combined += (long)combinedAviEndTimesMs[fileIndex - 1];
        for (int i = startFile; i < fileIndex; i++)
          combined -= (long)aviStartTimesMs[i];
        combined -= (long)aviStartTimesMs[fileIndex];
      }

      return combined;
    }
    else
    {
      // Single-file mode counts from file 0 rather than startFile. The (long) casts drop
      // fractional milliseconds.
      long combined = withinFileTimeMs + (long)aviStartTimesMs[fileIndex];
      if (fileIndex > 0)
        combined += (long)combinedAviEndTimesMs[fileIndex - 1];

      return combined;
    }
  }
}
