/*
 * Written for this project: whether a saved circuit layout is the one a data file was timed on,
 * judged by the start/finish line the file carries.
 */
using System.Linq;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Extensions;

internal static class CircuitMatchExtensions
{
    /// <summary>
    /// True when one of the circuit's own start/finish (or start) lines lies within half a gate
    /// width of the file's start/finish line; a file without one matches no circuit.
    /// </summary>
    public static bool IsMatchForFile(this ICircuitModel circuit, SplitPoint? fileStartFinish)
    {
        if (fileStartFinish is null || circuit.OriginalSplits is null)
        {
            return false;
        }

        var reference = Earth.LatitudeRadians(fileStartFinish.LatitudeMinutes);
        var file = Earth.ToPlane(fileStartFinish.LatitudeMinutes, fileStartFinish.LongitudeMinutes, reference);
        return circuit.OriginalSplits
            .Where(s => s.Type is SplitType.StartFinish or SplitType.Start)
            .Select(s => Earth.ToPlane(s.LatitudeMinutes, s.LongitudeMinutes, reference))
            .Any(p => System.Math.Sqrt(((p.East - file.East) * (p.East - file.East)) + ((p.North - file.North) * (p.North - file.North))) <= SplitPoint.DefaultGateWidth / 2);
    }
}
