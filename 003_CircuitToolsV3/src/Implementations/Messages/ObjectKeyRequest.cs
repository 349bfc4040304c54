/*
 * Requests a string answer for a given object key: the sender sets ObjectKey through Create, and a
 * recipient's reply is read back through Response.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ObjectKeyRequest : RequestMessage<string>
{
    public string ObjectKey { get; }

    #region Private Methods

    private ObjectKeyRequest(string objectKey)
    {
        ObjectKey = objectKey;
    }

    #endregion

    #region Public Methods

    public static ObjectKeyRequest Create(string objectKey)
    {
        return new ObjectKeyRequest(objectKey);
    }
    #endregion
}
