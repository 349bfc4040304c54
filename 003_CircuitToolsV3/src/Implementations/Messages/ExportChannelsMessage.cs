/*
 * Written for this project: carries the file the reference lap's channels are exported to;
 * MessageService receives it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ExportChannelsMessage : ValueChangedMessage<string> {
    private ExportChannelsMessage(string filename) : base(filename) {
    }

    public static ExportChannelsMessage Create(string filename) => new(filename);
}
