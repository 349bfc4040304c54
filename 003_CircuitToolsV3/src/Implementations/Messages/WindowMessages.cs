/*
 * Three int-carrying messages with distinct types, so a recipient registered for one never sees
 * the others, even though each holds a plain int in Value.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class IndexMessage : ValueChangedMessage<int>
{
    #region Private Methods

    private IndexMessage(int value) 
       : base(value)
    {
    }
    #endregion

    #region Public Methods

    public static IndexMessage Create(int value)
    {
        return new IndexMessage(value);
    }
    #endregion
}

/// <summary>
/// Takes the int as given, with no sign or range check, so values such as +1 and -1 both pass
/// through unchanged.
/// </summary>
public class StepChangeMessage : ValueChangedMessage<int>
{
    #region Private Methods

    private StepChangeMessage(int incOrDec) 
       : base(incOrDec)
    {
    }

    public static StepChangeMessage Create(int incOrDec)
    {
        return new StepChangeMessage(incOrDec);
    }
    #endregion
}

/// <summary>
/// Same int payload as StepChangeMessage; only the class differs, and that decides which recipients
/// receive it.
/// </summary>
public class StepDeltaMessage : ValueChangedMessage<int>
{
    #region Private Methods

    private StepDeltaMessage(int incOrDec) 
       : base(incOrDec)
    {
    }

    public static StepDeltaMessage Create(int incOrDec)
    {
        return new StepDeltaMessage(incOrDec);
    }
    #endregion
}
