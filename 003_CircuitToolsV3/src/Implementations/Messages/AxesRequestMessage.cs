/*
 * Asks a receiver to reply with a y axis and an x axis, in that order, as one tuple; the sender
 * reads Response after sending.
 */
using Melmevo.Charts;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class AxesRequestMessage : RequestMessage<(Axis yAxis, Axis xAxis)>
{
    public static AxesRequestMessage Create()
    {
        return new();
    }
}
