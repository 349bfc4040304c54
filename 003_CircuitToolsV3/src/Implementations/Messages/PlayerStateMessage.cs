/*
 * Carries a PlayerState as Value and is excluded from code coverage; its distinct type keeps it
 * apart from PlayerStateChangeMessage on the messenger, even though both hold the same enum.
 */
using System.Diagnostics.CodeAnalysis;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

[ExcludeFromCodeCoverage]
public class PlayerStateMessage : ValueChangedMessage<PlayerState>
{
    #region public Methods

    private PlayerStateMessage(PlayerState value) 
       : base(value)
    {
    }

    public static PlayerStateMessage Create(PlayerState playerState)
    {
        return new PlayerStateMessage(playerState);
    }
    #endregion
}
