/*
 * Carries either a pair of flags (separate finish and reset) or a single split point. The bool
 * overload of Create leaves Split null, and the SplitPoint overload sets both flags to false.
 */
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Messages;

public class SplitPointMessage
{
    public static SplitPointMessage Create(bool isSeparateFinish, bool reset = false)
    {
        return new(isSeparateFinish, reset, null);
    }

    public static SplitPointMessage Create(SplitPoint splitPoint)
    {
        return new(false, false, splitPoint);
    }

    private SplitPointMessage(bool isSeparateFinish, bool reset, SplitPoint? splitPoint)
    {
        IsSeparateFinish = isSeparateFinish;
        Reset = reset;
        Split = splitPoint;
    }

    public readonly bool IsSeparateFinish;
    public readonly bool Reset;
    /// <summary>
    /// Null exactly when the bool overload of Create built the message, so receivers can branch on
    /// it.
    /// </summary>
    public readonly SplitPoint? Split;
}
