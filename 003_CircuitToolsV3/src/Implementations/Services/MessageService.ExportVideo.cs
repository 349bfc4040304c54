// The video tile's "Export video..." (VideoView's context menu sends OpenExportWindowMessage): the
// folder is asked for with FileManager.PickOutputFolder, then the lap video and lap .vbo export of
// MessageService.Core.cs runs for the player's lap into it.
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : IRecipient<OpenExportWindowMessage>
{
    public void Receive(OpenExportWindowMessage message)
    {
        // The player's key is the key of its lap; no selected lap or a cancelled dialog exports nothing.
        var folder = FileManager.PickOutputFolder(message.Value);
        if (folder != null)
        {
            ExportLapVideos(message.Value, folder);
        }
    }
}
