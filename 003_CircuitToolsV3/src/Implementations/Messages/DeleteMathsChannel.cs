/*
 * Written for this project: sent by MathsChannelsView for each maths channel removed from the library; MathsChannelService deletes it.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class DeleteMathsChannel : ValueChangedMessage<LibraryChannelModel>
{
    private DeleteMathsChannel(LibraryChannelModel libraryChannelModel) : base(libraryChannelModel)
    {
    }

    public static DeleteMathsChannel Create(LibraryChannelModel libraryChannelModel)
    {
        return new(libraryChannelModel);
    }
}
