/*
 * Written for this project: sent by MathsChannelsViewModel when a maths channel is selected in the library.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SelectMathsChannel : ValueChangedMessage<LibraryChannelModel>
{
    private SelectMathsChannel(LibraryChannelModel libraryChannelModel) : base(libraryChannelModel)
    {
    }

    public static SelectMathsChannel Create(LibraryChannelModel libraryChannelModel)
    {
        return new(libraryChannelModel);
    }
}
