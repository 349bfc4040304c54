/*
 * Payload-less signal messages whose class alone tells recipients what happened.
 */
namespace CircuitToolsV3.Implementations.Messages;

/// <summary>
/// Has no private constructor, so it can be built with new as well as through Create; StatusMessage
/// below is the same.
/// </summary>
public class SimpleMessage
{
    public static SimpleMessage Create()
    {
        return new SimpleMessage();
    }
}

/// <summary>
/// The save, navigate-back, clear and dispose signals hide their constructors, so Create is their
/// only source.
/// </summary>
public class SaveRequestMessage
{
    private SaveRequestMessage()
    {
    }

    public static SaveRequestMessage Create()
    {
        return new SaveRequestMessage();
    }
}

public class NavigateBackMessage
{
    private NavigateBackMessage()
    {
    }

    public static NavigateBackMessage Create()
    {
        return new NavigateBackMessage();
    }
}

public class ClearMessage
{
    private ClearMessage()
    {
    }

    public static ClearMessage Create()
    {
        return new ClearMessage();
    }
}

public class DisposeMessage
{
    private DisposeMessage()
    {
    }

    public static DisposeMessage Create()
    {
        return new DisposeMessage();
    }
}

public class StatusMessage
{
    public static StatusMessage Create()
    {
        return new StatusMessage();
    }
}
