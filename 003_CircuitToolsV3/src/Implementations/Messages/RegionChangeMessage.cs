/*
 * Carries the kind of region change (Entrance, Exit or Reset) as Value. The class is excluded from
 * code coverage, and only Create builds instances.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

[ExcludeFromCodeCoverage]
public class RegionChangeMessage : ValueChangedMessage<RegionChangeMessage.RegionChangeType>
{
    private RegionChangeMessage(RegionChangeType value) : base(value)
    {
    }

    public enum RegionChangeType
    {
        Entrance,
        Exit,
        Reset
    }

    public static RegionChangeMessage Create(RegionChangeType changeType)
    {
        return new(changeType);
    }
}
