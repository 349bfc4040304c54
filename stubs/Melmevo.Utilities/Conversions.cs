// A replacement written for this project: the outside utilities library cannot be had.
namespace Melmevo.Utilities
{
    public static class Conversions
    {
        /// <summary>Microseconds to seconds.</summary>
        public static double FromMicroSeconds(this double microseconds) => microseconds / 1_000_000.0;

        /// <summary>Microseconds to seconds.</summary>
        public static double FromMicroSeconds(this long microseconds) => microseconds / 1_000_000.0;
    }
}
