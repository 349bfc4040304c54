using System.Collections.Generic;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;

public interface IMathsChannelService : IInitializeService,
    IRecipient<EmptyNotificationMessage>,
    IRecipient<TextInputMessage>,
    IRecipient<LibraryChannelSelectedMessage>,
    IRecipient<KeyValueMessage>,
    IRecipient<LibraryChannelUpdatedMessage>,
    IRecipient<DialogResultMessage>,
    IRecipient<ObjectKeyRequestMessage>,
    IRecipient<CheckStateChangedMessage>,
    IRecipient<ReloadSignalMessage>
{
    /// <summary>
    /// Updates the Maths Channels on the Graph menu
    /// </summary>
    /// <param name="destination">The menu item to update</param>
    /// <param name="displayCheckbox">Should the menu item have a checkbox</param>
    void UpdateMathsChannelsOnGraphMenu(LibraryItemModel destination, bool displayCheckbox = true);

    /// <summary>
    /// Update Maths Channel Section
    /// </summary>
    /// <param name="destination">The menu item to update</param>
    /// <param name="displayCheckbox">Should the menu item have a checkbox</param>
    (LibrarySectionModel item1, List<LibraryChannelModel> item2) UpdateMathsChannelSection(
        LibraryItemModel destination, bool displayCheckbox = true);
}
