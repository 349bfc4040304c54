/*
 * Written for this project: tells InsightsView that the open sessions changed, so it rebuilds its lap list. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class SessionsChangedMessage
{
    private SessionsChangedMessage() { }

    public static SessionsChangedMessage Create()
    {
        return new();
    }
}
