/*
 * Carries a nullable session index as its Value; null is an accepted payload and Create passes it
 * straight through.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SessionSelectedMessage : ValueChangedMessage<int?> {
    private SessionSelectedMessage(int? sessionIndex) : base(sessionIndex) {
    }

    public static SessionSelectedMessage Create(int? sessionIndex) => new(sessionIndex);
}
