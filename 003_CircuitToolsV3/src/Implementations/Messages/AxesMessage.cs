/*
 * Broadcasts a pair of chart axes; recipients read them from Value.Item1 and Value.Item2, and
 * Create is the only way to build one.
 */
using Melmevo.Charts;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class AxesMessage : ValueChangedMessage<(Axis, Axis)>
{
    #region Public Methods

    private AxesMessage((Axis, Axis) axes) 
       : base(axes)
    {
    }

    public static AxesMessage Create((Axis, Axis) axes)
    {
        return new AxesMessage(axes);
    }
    #endregion
}
