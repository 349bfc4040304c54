/*
 * CommunityToolkit request message whose answer is an IVboOpenDialogueSettings; a recipient
 * supplies it with Reply, and the sender reads Response.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VboOpenDialogSettingsRequest : RequestMessage<IVboOpenDialogueSettings> {
    private VboOpenDialogSettingsRequest() {
    }
    
    public static VboOpenDialogSettingsRequest Create() => new();
}
