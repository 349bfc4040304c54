/*
 * Puts maths channels onto the graph menu by filling a destination library item, returning the
 * section and channels it built, and reports whether changes are pending. It handles twelve
 * message types as well as Initialize.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.Services;
public interface IMathsChannelService : IInitializeService, IRecipient<g7Ndwbegonstz>, IRecipient<g7Ndwbegonsua>, IRecipient<g7Ndwbegonswi>,
     IRecipient<g7Ndwbegonsuj>, IRecipient<g7Ndwbegonsul>, IRecipient<g7Ndwbegonsus>, IRecipient<g7Ndwbegonsvb>,
     IRecipient<g7Ndwbegonsvk>, IRecipient<g7Ndwbegonsvl>, IRecipient<g7Ndwbegonsvn>, IRecipient<g7Ndwbegonswb>,
     IRecipient<g7Ndwbegonsxd>
{
    void UpdateMathsChannelsOnGraphMenu(LibraryItemModel destination, bool displayCheckbox = true);
    (LibrarySectionModel librarySection, List<LibraryChannelModel> libraryChannels) UpdateMathsChannelSection(LibraryItemModel destination, bool displayCheckbox = true);
    bool HasPendingChanges();
}
