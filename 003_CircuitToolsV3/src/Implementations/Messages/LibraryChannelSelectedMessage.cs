/*
 * Carries a LibraryChannelModel as its Value, built only through Create.
 * LibraryChannelUpdatedMessage has the same payload type, so receivers tell the two apart only by
 * the message type.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LibraryChannelSelectedMessage : ValueChangedMessage<LibraryChannelModel> {
    private LibraryChannelSelectedMessage(LibraryChannelModel libraryChannelModel) : base(libraryChannelModel) {
    }

    public static LibraryChannelSelectedMessage Create(LibraryChannelModel libraryChannelModel) => new(libraryChannelModel);
}
