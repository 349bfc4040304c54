/*
 * Payload-free message; the private constructor leaves the static Create factory as the only way
 * to build one.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class EmptyNotificationMessage {
    private EmptyNotificationMessage() {
    }

    public static EmptyNotificationMessage Create() => new();
}
