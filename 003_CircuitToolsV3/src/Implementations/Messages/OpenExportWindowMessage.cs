/*
 * Written for this project: sent by VideoView's context menu to open the export window for a player;
 * it carries the player key and the path of the data file that matches it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class OpenExportWindowMessage : ValueChangedMessage<string>
{
    private OpenExportWindowMessage(string playerKey, string filePath) : base(playerKey)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public static OpenExportWindowMessage Create(string playerKey, string filePath)
    {
        return new(playerKey, filePath);
    }
}
