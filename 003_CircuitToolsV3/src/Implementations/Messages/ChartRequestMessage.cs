/*
 * Asks a receiver to reply with an XYChart; reading Response throws if no receiver called Reply,
 * and a second Reply also throws.
 */
using ActiproSoftware.Windows.Controls.Charts;
using CommunityToolkit.Mvvm.Messaging.Messages;


namespace CircuitToolsV3.Implementations.Messages;

public class ChartRequestMessage : RequestMessage<XYChart>
{
    private ChartRequestMessage() { }

    public static ChartRequestMessage Create()
    {
        return new ChartRequestMessage();
    }
}
