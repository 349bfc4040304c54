// A replacement written for this project: the outside core library cannot be had.
namespace Melmevo.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// How one number compares with another within a tolerance; Equal is the zero value, as callers
    /// that test a comparison against 0 read it.
    /// </summary>
    public enum ValueIs
    {
        Equal,
        Match = Equal,
        EqualTo = Equal,
        LessThan,
        GreaterThan,
    }

    public static class ValueIsExtensions
    {
        /// <summary>True when the comparison found the numbers equal.</summary>
        public static bool IsTrue(this ValueIs value) => value == ValueIs.Equal;

        /// <summary>True when the comparison found the numbers different.</summary>
        public static bool IsNotTrue(this ValueIs value) => value != ValueIs.Equal;
    }

    public static class Maths
    {
        /// <summary>Tolerance used when none is given.</summary>
        public const double DefaultEpsilon = 1e-9;

        /// <summary>
        /// Compares <paramref name="value"/> with <paramref name="other"/>: equal when they differ
        /// by no more than <paramref name="epsilon"/>, otherwise less or greater. NaN equals only NaN.
        /// </summary>
        public static ValueIs Compare(double value, double other, double epsilon = DefaultEpsilon)
        {
            if (double.IsNaN(value) || double.IsNaN(other))
            {
                return double.IsNaN(value) && double.IsNaN(other) ? ValueIs.Equal : double.IsNaN(value) ? ValueIs.LessThan : ValueIs.GreaterThan;
            }

            if (value == other || Math.Abs(value - other) <= Math.Abs(epsilon))
            {
                return ValueIs.Equal;
            }

            return value < other ? ValueIs.LessThan : ValueIs.GreaterThan;
        }

        /// <summary>
        /// Centred moving average: each value becomes the mean of the <paramref name="window"/>
        /// values around it (fewer at the ends, where the window is cut to the data). A window of 1
        /// or less returns a copy.
        /// </summary>
        public static List<double> WindowSmooth(List<double> data, int window)
        {
            var result = new List<double>(data?.Count ?? 0);
            if (data == null || data.Count == 0)
            {
                return result;
            }

            if (window <= 1)
            {
                result.AddRange(data);
                return result;
            }

            var before = (window - 1) / 2;
            var after = window - 1 - before;
            var prefix = new double[data.Count + 1];
            for (var i = 0; i < data.Count; i++)
            {
                prefix[i + 1] = prefix[i] + data[i];
            }

            for (var i = 0; i < data.Count; i++)
            {
                var from = Math.Max(0, i - before);
                var to = Math.Min(data.Count - 1, i + after);
                result.Add((prefix[to + 1] - prefix[from]) / (to - from + 1));
            }

            return result;
        }
    }
}
