/*
 * Asks a receiver to reply with a list of lap view models; Reply can be called once, and Response
 * throws if nobody replied.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LapListRequestMessage : RequestMessage<List<ILapViewModel>>
{
    private LapListRequestMessage() { }

    public static LapListRequestMessage Create()
    {
        return new();
    }
}
