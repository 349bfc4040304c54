// Export handlers of MessageService that the first commit's set (MessageService.Core.cs and the other pieces it came with) lacks: the channel export
// joined from MessageService.cs and the graph image export joined from MessageService.10.cs (both
// left out of the build), adapted to the built names.
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : IRecipient<ExportChannelsMessage>, IRecipient<ExportMenuStateMessage>
{
    #region Export Send Data (joined from MessageService.cs)

    // Looks up the session and lap that match the current reference lap and exports the requested
    // channels from that lap's file; nothing happens if either lookup fails.
    public void Receive(ExportChannelsMessage message)
    {
        if (sessionsViewModel.ReferenceLapViewModel is null) return;
        (ISessionModel? sessionModel, ILapModel? lapModel) = sessionService.GetSessionModelAndLapModelMatchingKey(sessionsViewModel.ReferenceLapViewModel.Key);
        if (sessionModel == null || lapModel == null) return;
        fileService.ExportChannels(message.Value, sessionModel.Key, lapModel.LapNumber);
    }

    #endregion Export Send Data

    #region Export image (joined from MessageService.10.cs)

    public void Receive(ExportMenuStateMessage message)
    {
        try
        {
            // Only the graph image is joined: the map image and video cases of MessageService.10.cs
            // call VisualExportService members and windows that no file holds.
            switch (message.Value)
            {
                case ExportMenuOptions.Graph:
                    ExportToImage();
                    break;
            }

            void ExportToImage()
            {
                VisualExportService.Export();
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    #endregion Export image
}
