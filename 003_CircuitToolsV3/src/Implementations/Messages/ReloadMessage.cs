/*
 * A payload-less reload signal; its private constructor means it is obtained only through Create.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ReloadMessage
{
    private ReloadMessage()
    {
    }

    public static ReloadMessage Create()
    {
        return new ReloadMessage();
    }
}
