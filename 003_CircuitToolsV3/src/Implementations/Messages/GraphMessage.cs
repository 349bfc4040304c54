/*
 * Two messages carry a LibraryChannelModel. They share the payload type but are distinct classes,
 * so recipients registered for one never receive the other, and each is built only through its
 * Create method.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LibraryChannelMessage : ValueChangedMessage<LibraryChannelModel>
{
    #region Public Methods

    private LibraryChannelMessage(LibraryChannelModel libraryChannelModel) 
       : base(libraryChannelModel)
    {
    }

    public static LibraryChannelMessage Create(LibraryChannelModel libraryChannelModel)
    {
        return new LibraryChannelMessage(libraryChannelModel);
    }
    #endregion
}

/// <summary>
/// Kept apart from LibraryChannelMessage so a selection can be handled separately from a plain
/// channel notification, even though the payload is identical.
/// </summary>
public class LibraryChannelSelectionMessage : ValueChangedMessage<LibraryChannelModel>
{
    #region Public Methods

    private LibraryChannelSelectionMessage(LibraryChannelModel libraryChannelModel) 
       : base(libraryChannelModel)
    {
    }

    public static LibraryChannelSelectionMessage Create(LibraryChannelModel libraryChannelModel)
    {
        return new LibraryChannelSelectionMessage(libraryChannelModel);
    }
    #endregion
}
