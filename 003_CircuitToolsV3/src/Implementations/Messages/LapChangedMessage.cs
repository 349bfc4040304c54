/*
 * Carries a lap view model as Value; Create with no argument gives a null Value, so receivers may
 * see null.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class LapChangedMessage : ValueChangedMessage<ILapViewModel>
{
    private LapChangedMessage(ILapViewModel value) : base(value)
    {
    }

    public static LapChangedMessage Create(ILapViewModel? iLapViewModel = null)
    {
        return new(iLapViewModel!);
    }        
}
