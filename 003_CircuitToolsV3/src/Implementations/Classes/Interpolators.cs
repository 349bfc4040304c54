/*
 * Static numeric helpers for lap alignment and charting: fractional indices from GPS segment
 * geometry, straight-line interpolation between two points, index-based blending over sample lists
 * and arrays, and a binary search for where a value falls in an ascending sequence. The helpers
 * share no state. InterpolateElapsedTime builds on Dlerp, and the IDataPoint overload forwards to
 * the coordinate version.
 */
using System;
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Extensions;
using Melmevo.Charts;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Classes;

public static class Interpolators
{
    /// <summary>
    /// Projects referenceSegment onto the line from currentSegment to otherSegment and maps the
    /// result to a fractional index between their Index values. Let L be the current-to-other
    /// distance, a the reference-to-current distance and d the reference-to-other distance. The
    /// projected length is (L² + a² − d²) / (2L) by the law of cosines. The result is not clamped,
    /// so points past either end give values outside the two indices.
    /// </summary>
    public static double InterpolateValues(Segment2D referenceSegment, Segment2D currentSegment, Segment2D otherSegment)
    {
        var CircuitLength = currentSegment.PositionalDistanceTo(otherSegment);
        // Coincident end points give no direction, so the current index is returned instead of
        // dividing by zero.
        if (CircuitLength == 0)
            return currentSegment.Index;

        var d = referenceSegment.PositionalDistanceTo(otherSegment);
        var a = referenceSegment.PositionalDistanceTo(currentSegment);
        var tmp = referenceSegment.Longitude - currentSegment.Longitude;
        // When Maths.Compare reports equal latitude/longitude slopes, the three points are
        // collinear and the ratio a / L is used, negated when the reference lies behind the current
        // point; for example L = 10 and a = 4 with indices 20 and 21 gives 20.4.
        if (tmp != 0 && otherSegment.Longitude - currentSegment.Longitude != 0 &&
            Maths.Compare(
                (referenceSegment.Latitude - currentSegment.Latitude) / tmp,
                (otherSegment.Latitude - currentSegment.Latitude) / (otherSegment.Longitude - currentSegment.Longitude)) == 0)
            return currentSegment.Index + (otherSegment.Index - currentSegment.Index) * (d > CircuitLength && d > a ? -a : a) / CircuitLength;

        return currentSegment.Index + (otherSegment.Index - currentSegment.Index) * (CircuitLength * CircuitLength + a * a - d * d) / (2 * CircuitLength * CircuitLength);
    }

    public static double GetInterpolatedValue(double x0, double x1, double y0, double y1, double x)
    {
        // Swapping both pairs keeps the same line while ensuring x0 ≤ x1. x is not clamped, so x =
        // 5 between (0, 2) and (10, 4) gives 3, and values outside the range extrapolate.
        if (x0 > x1)
        {
            (x0, x1) = (x1, x0);
            (y0, y1) = (y1, y0);
        }

        if (Maths.Compare(y0, y1) == 0)
            return y1;

        return (y0 * (x1 - x) + y1 * (x - x0)) / (x1 - x0);
    }

    public static double GetInterpolatedValue(IDataPoint p0, IDataPoint p1, double x) =>
        GetInterpolatedValue(p0.X, p1.X, p0.Y, p1.Y, x);

    /// <summary>
    /// Clamps the fractional index into [0, Count − 1] and blends the floor and ceiling entries;
    /// for example [10, 20, 40] at 1.25 gives i0 = 1, i1 = 2 and 20 + 20·0.25 = 25. Null or empty
    /// input gives NaN with both indices −1, and a single entry is returned as is.
    /// </summary>
    public static (double Value, int Index0, int Index1) Dlerp(this List<double> values, double index)
    {
        if (values == null || values.Count == 0)
            return (double.NaN, -1, -1);

        if (values.Count == 1)
            return (values[0], 0, 0);

        index = Math.Max(0, Math.Min(index, values.Count - 1));

        int i0 = (int)Math.Floor(index);
        int i1 = (int)Math.Ceiling(index);

        i1 = Math.Min(i1, values.Count - 1);

        var interpFactor = index - i0;

        double interpolatedValue = values[i0] + (values[i1] - values[i0]) * interpFactor;

        return (interpolatedValue, i0, i1);
    }

    public static (double Value, int Index0, int Index1) Dlerp(this double[] values, double index)
    {
        if (values == null || values.Length == 0)
            return (double.NaN, -1, -1);

        if (values.Length == 1)
            return (values[0], 0, 0);

        index = Math.Max(0, Math.Min(index, values.Length - 1));

        int i0 = (int)Math.Floor(index);
        int i1 = (int)Math.Ceiling(index);

        i1 = Math.Min(i1, values.Length - 1);

        var interpFactor = index - i0;

        double interpolatedValue = values[i0] + (values[i1] - values[i0]) * interpFactor;

        return (interpolatedValue, i0, i1);
    }

    public static double Lerp(double x, double x1, double y1, double x2, double y2)
    {
        // Points closer than double.Epsilon in x return y1; otherwise x = 1.5 between (1, 10) and
        // (2, 20) gives 15.
        if (Math.Abs(x1 - x2) < double.Epsilon)
            return y1;

        return y1 + (x - x1) * (y2 - y1) / (x2 - x1);
    }

    /// <summary>
    ///     Gets the elapsed time at a fractional sample index using linear interpolation,
    ///     relative to the given start elapsed time.
    /// </summary>
    /// <param name="elapsedSamples"></param>
    /// <param name="index"></param>
    /// <param name="startElapsed"></param>
    /// <returns></returns>
    public static double InterpolateElapsedTime(this List<double> elapsedSamples, double index, double startElapsed)
    {
        // Empty samples give 0 rather than Dlerp's NaN.
        if (elapsedSamples.Count == 0)
            return 0;

        var interpolatedValue = elapsedSamples.Dlerp(index).Value;

        var adjustedTime = interpolatedValue - startElapsed;
        return adjustedTime;
    }

    /// <summary>
    /// Needs getValue to be ascending over 0..count−1, and returns where target falls, clamped to 0
    /// and count − 1. For example, values [0, 2, 5, 9] with target 6 narrow low/high to 2 and 3,
    /// then 2 + (6 − 5) / (9 − 5) = 2.25.
    /// </summary>
    public static double FindFractionalIndex(int count, Func<int, double> getValue, double target)
    {
        if (count == 0)
            return 0;

        // Get first and last values
        double firstValue = getValue(0);
        double lastValue = getValue(count - 1);

        // Handle boundary cases (out of range)
        if (target <= firstValue)
            return 0;

        if (target >= lastValue)
            return count - 1;

        // Binary search to find integer neighbors (use partition point algorithm)
        int low = 0;
        int high = count - 1;

        // Keeps value(low) < target < value(high) and stops once low and high are adjacent.
        while (low < high - 1)
        {
            int mid = (low + high) / 2;
            double midValue = getValue(mid);

            if (Maths.Compare(midValue, target) == ValueIs.Equal)
                return mid;

            if (midValue < target)
                low = mid;
            else
                high = mid;
        }

        // Linear interpolation to compute fractional index
        double index0 = getValue(low);
        double index1 = getValue(high);

        // Prevent division by zero
        if (Math.Abs(index1 - index0) < double.Epsilon)
            return low;

        return low + ((target - index0) / (index1 - index0));
    }
}
