/*
 * Carries a PlayerState enum value as its Value and is excluded from code coverage; every instance
 * comes from the static Create factory.
 */
using System.Diagnostics.CodeAnalysis;
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

[ExcludeFromCodeCoverage]
public class PlayerStateChangedMessage : ValueChangedMessage<PlayerState> {
    private PlayerStateChangedMessage(PlayerState value) : base(value) {
    }

    public static PlayerStateChangedMessage Create(PlayerState playerState) => new(playerState);
}
