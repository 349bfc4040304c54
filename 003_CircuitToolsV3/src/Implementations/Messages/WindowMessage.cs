/*
 * Progress-reporting messages: one starts progress with a message and a step count, one reports a
 * message and the current step, and one signals cancel.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ProgressInitMessage : ValueChangedMessage<(string, int)>
{
    #region private Methods

    private ProgressInitMessage((string, int) initializationData) 
       : base(initializationData)
    {
    }

    public static ProgressInitMessage Create(string message, int numberOfSteps)
    {
        return new ProgressInitMessage((message, numberOfSteps));
    }
    #endregion
}

/// <summary>
/// Has the same (string, int) shape as ProgressInitMessage, but here Item2 is the current step, not
/// the total; for example, an init of ("Loading", 5) is followed by progress messages such as
/// ("Loading", 2).
/// </summary>
public class ProgressMessage : ValueChangedMessage<(string, int)>
{
    #region Private Methods

    private ProgressMessage((string, int) progressData) 
       : base(progressData)
    {
    }

    public static ProgressMessage Create(string message, int currentStep)
    {
        return new ProgressMessage((message, currentStep));
    }
    #endregion
}

public class CancelMessage
{
    #region Private Methods

    private CancelMessage()
    {
    }

    public static CancelMessage Create()
    {
        return new CancelMessage();
    }
    #endregion
}
