// A replacement written for this project: the outside core library cannot be had.
namespace Melmevo.Core
{
    using System.Collections.Generic;

    public static class Smoothers
    {
        /// <summary>
        /// Smooths a series with a centred moving average over <paramref name="samples"/> values
        /// (see <see cref="Maths.WindowSmooth"/>); 0 or 1 leaves it as it is.
        /// </summary>
        public static IEnumerable<double> Smooth(List<double> values, int samples) => Maths.WindowSmooth(values, samples);
    }
}
