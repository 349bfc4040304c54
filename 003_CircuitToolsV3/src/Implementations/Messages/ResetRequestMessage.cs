/*
 * Payload-free message; it declares no private constructor, so new() works here alongside Create.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ResetRequestMessage {
    public static ResetRequestMessage Create() => new();
}
