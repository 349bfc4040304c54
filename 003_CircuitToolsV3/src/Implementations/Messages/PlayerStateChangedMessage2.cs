/*
 * Carries a PlayerState as Value. The class is excluded from code coverage, and its private
 * constructor leaves Create as the only way to build it.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Messages;

[ExcludeFromCodeCoverage]
public class PlayerStateChangedMessage2 : ValueChangedMessage<PlayerState>
{
    private PlayerStateChangedMessage2(PlayerState value) : base(value)
    {
    }

    public static PlayerStateChangedMessage2 Create(PlayerState playerState)
    {
        return new(playerState);
    }

}
