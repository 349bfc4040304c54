// Replacement written for this project: the outside Melmevo.Core library cannot be had.
namespace Melmevo.Core
{
    public static class ToArrayAndPadOrTruncateExtension
    {
        /// <summary>
        /// Returns an array of exactly <paramref name="length"/> items: the sequence cut at that length,
        /// or filled up with <paramref name="pad"/>.
        /// </summary>
        public static T[] ToArrayAndPadOrTruncate<T>(this IEnumerable<T> source, int length, T pad)
        {
            var result = source.Take(length).ToList();
            while (result.Count < length)
            {
                result.Add(pad);
            }
            return result.ToArray();
        }
    }
}
