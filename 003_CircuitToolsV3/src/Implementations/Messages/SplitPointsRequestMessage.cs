/*
 * Asks a receiver to reply with a list of split points; Response throws if nobody replied.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Messages;

public class SplitPointsRequestMessage : RequestMessage<List<SplitPoint>>
{
    private SplitPointsRequestMessage() { }

    public static SplitPointsRequestMessage Create()
    {
        return new();
    }
}
