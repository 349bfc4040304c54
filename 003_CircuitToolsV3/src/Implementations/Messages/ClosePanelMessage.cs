/*
 * Payload-free message; the private constructor leaves the static Create factory as the only way
 * to build one.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ClosePanelMessage {
    private ClosePanelMessage() {
    }

    public static ClosePanelMessage Create() => new();
}
