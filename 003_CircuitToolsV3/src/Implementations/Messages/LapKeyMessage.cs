/*
 * Holds an optional lap key string; calling Create with no argument leaves LapKey null.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class LapKeyMessage {
    private LapKeyMessage(string? lapKey = null) {
        LapKey = lapKey;
    }

    public static LapKeyMessage Create(string? lapKey = null) => new(lapKey);

    public string? LapKey { get; }
}
