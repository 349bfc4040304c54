/*
 * Carries the ILapViewModel being edited as its Value. The two-argument Create stores its second
 * argument in NewTimeMilliseconds, while the one-argument form leaves that property at zero.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LapTimeEditMessage : ValueChangedMessage<ILapViewModel> {
    private LapTimeEditMessage(ILapViewModel value) : base(value) {
    }

    public long NewTimeMilliseconds { get; private set; }

    public static LapTimeEditMessage Create(ILapViewModel iLapViewModel) => new(iLapViewModel);

    public static LapTimeEditMessage Create(ILapViewModel iLapViewModel, long seekPosition) => new(iLapViewModel) { NewTimeMilliseconds = seekPosition };
}
