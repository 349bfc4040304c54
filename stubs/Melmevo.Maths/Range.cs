// A replacement written for this project: the outside maths library cannot be had.
namespace Melmevo.Maths
{
    /// <summary>A closed interval of numbers from <see cref="Min"/> to <see cref="Max"/>.</summary>
    public readonly record struct Range(double Min, double Max);
}
