  /*
   * Provides pure millisecond arithmetic for a combined timeline: it maps a cursor position to
   * combined time and chooses which session's video should drive playback. Coverage is a strict
   * less-than test, so an end time is exclusive.
   */
  using System.Collections.Generic;
  
  namespace CircuitToolsV3.Implementations.Classes;
  
  /// <summary>Combined-timeline helpers for VBO + optional per-session video coverage.</summary>
  public static class SessionVideoCoverage {
      /// <summary>
      /// Seconds become milliseconds and both offsets are added, then the result is truncated
      /// toward zero: 1.2345 s, 1000 and 500 give 2734.5, which becomes 2734.
      /// </summary>
      public static long CursorToCombinedTime(
          double cursorSeconds,
          long combinedStartTimeMilliseconds,
          long startTimeMilliseconds) =>
      (long) (cursorSeconds * 1000.0 + combinedStartTimeMilliseconds + startTimeMilliseconds);
  
      public static bool Covers(long combinedTimeMilliseconds, long combinedEndTimeMilliseconds)
          => combinedTimeMilliseconds < combinedEndTimeMilliseconds;
  
      /// <summary>
      /// Picks which session drives video playback: reference if it covers, else the covering session that ends latest.
      /// Returns -1 when no session covers.
      /// </summary>
      public static int SelectControllingIndex(IReadOnlyList<(long Start, long End)> sessions, int referenceIndex) {
          // A reference index outside the list is ignored. For example, with sessions (0,100),
          // (0,300), (50,200) and reference 5, the loop picks index 1 because it ends at 300.
          if (referenceIndex >= 0 && referenceIndex < sessions.Count) {
              var (refStart, refEnd) = sessions[referenceIndex];
              if (Covers(refStart, refEnd))
                  return referenceIndex;
          }

          int bestIndex = -1;
          for (int i = 0; i < sessions.Count; i++) {
              var (start, end) = sessions[i];
              if (!Covers(start, end))
                  continue;

              // The strict greater-than test means that on equal end times the earlier index is
              // kept.
              if (bestIndex < 0 || end > sessions[bestIndex].End) {
                  bestIndex = i;
              }
          }

          return bestIndex;
      }
  }
