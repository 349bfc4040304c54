/*
 * Carries a sync-to-video boolean as its Value alongside a Token string; the one-argument Create
 * sets the boolean to false.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SyncTokenMessage : ValueChangedMessage<bool> {
    private SyncTokenMessage(string token, bool syncToVideo) : base(syncToVideo) {
        this.Token = token;
    }

    public string Token { get; }

    public static SyncTokenMessage Create(string token) => new(token, false);

    public static SyncTokenMessage Create(string token, bool syncToVideo) => new(token, syncToVideo);
}
