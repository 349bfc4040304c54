/*
 * Carries a LibraryChannelModel as its Value, built only through Create.
 * LibraryChannelSelectedMessage has the same payload type, so receivers tell the two apart only by
 * the message type.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LibraryChannelUpdatedMessage : ValueChangedMessage<LibraryChannelModel> {
    private LibraryChannelUpdatedMessage(LibraryChannelModel libraryChannelModel) : base(libraryChannelModel) {
    }

    public static LibraryChannelUpdatedMessage Create(LibraryChannelModel libraryChannelModel) => new(libraryChannelModel);
}
