// A replacement written for this project: the outside lap-timing library cannot be had.
namespace Melmevo.LapTiming
{
    using Melmevo.DataSource;

    /// <summary>A gate crossed between two samples.</summary>
    public class SplitResult
    {
        public SplitResult(SplitPoint split, double fraction, double[] interpolatedValues)
        {
            this.Split = split;
            this.Fraction = fraction;
            this.InterpolatedValues = interpolatedValues;
        }

        /// <summary>The gate (the same object as in the split list).</summary>
        public SplitPoint Split { get; }

        /// <summary>Where between the earlier (0) and the later (1) sample the gate was crossed.</summary>
        public double Fraction { get; }

        /// <summary>The values handed in, each interpolated to the moment of crossing, in the same order.</summary>
        public double[] InterpolatedValues { get; }
    }
}
