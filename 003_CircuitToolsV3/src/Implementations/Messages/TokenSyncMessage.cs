/*
 * Pairs a string token with a sync-to-video flag held in Value; Token is a separate get-only
 * property set once in the constructor.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class TokenSyncMessage : ValueChangedMessage<bool>
{
    public string Token { get; }

    #region private Methods

    private TokenSyncMessage(string token, bool syncToVideo) 
       : base(syncToVideo)
    {
        Token = token;
    }

    /// <summary>
    /// Defaults the flag to false, so Create(token) equals Create(token, false).
    /// </summary>
    public static TokenSyncMessage Create(string token)
    {
        return new TokenSyncMessage(token, false);
    }

    public static TokenSyncMessage Create(string token, bool syncToVideo)
    {
        return new TokenSyncMessage(token, syncToVideo);
    }
    #endregion
}
