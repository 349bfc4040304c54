// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    /// <summary>
    /// What a split point (a gate across the track) is used for. The names are also the element names
    /// of the circuit database's split entries (read case-insensitively).
    /// </summary>
    public enum SplitType
    {
        None,
        StartFinish,
        Finish,
        Start,
        StartFinishStartOnly,
        StartFinishLine,
        StartFinishSeparate,
        FinishLine,
        AutoStartFinish,
        CircuitStartFinish,
        StartLoop,
        /// <summary>A gate inside the lap (sector line); the names below are the same kind.</summary>
        Split,
        Split1 = Split,
        CircuitSplit = Split,
        UserDefined = Split,
        NL1 = Split,
        Trigger = Split,
        Auto,
        SectorStart,
        SectorFinish,
        FastestSectorStart,
        Entrance,
        Exit,
    }
}
