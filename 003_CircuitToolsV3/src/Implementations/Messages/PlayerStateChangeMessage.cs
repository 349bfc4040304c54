/*
 * Broadcasts a PlayerState as Value and is excluded from code coverage. It has the same payload as
 * PlayerStateMessage but is a separate class, so each one reaches only the recipients registered
 * for that exact type.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Messages;

#region PlayerStateChangeMessage

[ExcludeFromCodeCoverage]
public class PlayerStateChangeMessage : ValueChangedMessage<PlayerState>
{
    #region private Methods

    private PlayerStateChangeMessage(PlayerState value) 
       : base(value)
    {
    }
    #endregion

    #region Public Methods

    public static PlayerStateChangeMessage Create(PlayerState playerState)
    {
        return new PlayerStateChangeMessage(playerState);
    }
    #endregion
}
#endregion
