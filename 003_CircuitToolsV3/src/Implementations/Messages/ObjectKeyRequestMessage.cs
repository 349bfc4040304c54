/*
 * Asks a receiver to reply with a string for the ObjectKey carried in; the key goes in unchanged,
 * and the answer comes back in Response.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ObjectKeyRequestMessage : RequestMessage<string>
{
    private ObjectKeyRequestMessage(string objectKey)
    {
        ObjectKey = objectKey;
    }

    public string ObjectKey { get; }

    public static ObjectKeyRequestMessage Create(string objectKey)
    {
        return new ObjectKeyRequestMessage(objectKey);
    }
}
