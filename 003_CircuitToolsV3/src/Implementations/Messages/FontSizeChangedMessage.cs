/*
 * Written for this project: sent by SettingsViewModel when the application font size changes; views holding font sizes raise their change notifications. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class FontSizeChangedMessage
{
    private FontSizeChangedMessage() { }

    public static FontSizeChangedMessage Create()
    {
        return new();
    }
}
