/*
 * Written for this project: asks MathsChannelService to apply the maths channels and mappings; the
 * service replies with the key the request carries once the graph has been updated.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ApplyMathsChannels : RequestMessage<string>
{
    private ApplyMathsChannels(string objectKey)
    {
        ObjectKey = objectKey;
    }

    public string ObjectKey { get; }

    public static ApplyMathsChannels Create(string objectKey)
    {
        return new(objectKey);
    }
}
