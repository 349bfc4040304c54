/*
 * Carries a sector number as Value, together with the display source (Grid, Chart or Map) that
 * raised it. The two-argument Create leaves ForceClear false. The source-only Create sets Value to
 * 0 and ForceClear to true.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SectorClearMessage : ValueChangedMessage<int>
{
    private SectorClearMessage(int sectorNumber, DisplaySource source) : base(sectorNumber)
    {
        Source = source;
    }

    public static SectorClearMessage Create(int sectorNumber, DisplaySource source)
    {
        return new(sectorNumber, source);
    }

    /// <summary>
    /// Chains to the main constructor with sector 0 first, so Source is set before ForceClear
    /// becomes true.
    /// </summary>
    private SectorClearMessage(DisplaySource source) : this (0, source)
    {
        ForceClear = true;
    }

    public static SectorClearMessage Create(DisplaySource source)
    {
        return new(source);
    }

    public enum DisplaySource
    {
        Grid,
        Chart,
        Map
    }

    public bool ForceClear { get; }

    public DisplaySource Source { get; }
}
