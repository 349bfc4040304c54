/*
 * Puts maths channels onto the graph menu by filling a destination library item, returning the
 * section and channels it built, and reports whether changes are pending. It handles twelve
 * message types as well as Initialize.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;
public interface IMathsChannelService : IInitializeService
{
    void UpdateMathsChannelsOnGraphMenu(LibraryItemModel destination, bool displayCheckbox = true);
    (LibrarySectionModel librarySection, List<LibraryChannelModel> libraryChannels) UpdateMathsChannelSection(LibraryItemModel destination, bool displayCheckbox = true);
    bool HasPendingChanges();
}
