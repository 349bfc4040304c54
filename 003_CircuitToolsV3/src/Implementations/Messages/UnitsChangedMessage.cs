/*
 * Written for this project: tells InsightsView that the display units changed, so it regenerates the insights. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class UnitsChangedMessage
{
    private UnitsChangedMessage() { }

    public static UnitsChangedMessage Create()
    {
        return new();
    }
}
