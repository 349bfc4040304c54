/*
 * Two messages carry a lap view model; the second one also carries a new time in milliseconds.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LapViewModelMessage : ValueChangedMessage<ILapViewModel>
{
    #region Public Methods

    private LapViewModelMessage(ILapViewModel value) 
       : base(value)
    {
    }

    public static LapViewModelMessage Create(ILapViewModel iLapViewModel)
    {
        return new LapViewModelMessage(iLapViewModel);
    }
    #endregion
}

public class LapTimeChangeMessage : ValueChangedMessage<ILapViewModel>
{
    /// <summary>
    /// The setter is private and is filled only by the object initializer in the two-argument
    /// Create; the one-argument Create leaves it at 0.
    /// </summary>
    public long NewTimeMilliseconds { get; private set; }

    #region Public Methods

    private LapTimeChangeMessage(ILapViewModel value) 
       : base(value)
    {
    }

    public static LapTimeChangeMessage Create(ILapViewModel iLapViewModel)
    {
        return new LapTimeChangeMessage(iLapViewModel);
    }

    /// <summary>
    /// seekPosition becomes NewTimeMilliseconds, so Create(lap, 1500) yields 1500 while Create(lap)
    /// yields 0, which a recipient cannot tell apart from an explicit zero.
    /// </summary>
    public static LapTimeChangeMessage Create(ILapViewModel iLapViewModel, long seekPosition)
    {
        return new LapTimeChangeMessage(iLapViewModel) { NewTimeMilliseconds = seekPosition };
    }
    #endregion
}
