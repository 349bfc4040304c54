/*
 * Holds a window-position message and a payload-less refresh signal.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class WindowSettingsMessage : ValueChangedMessage<(double, double, WindowState)>
{
    #region Public Methods

    /// <summary>
    /// The names top and left exist only on this parameter; Value's tuple type is unnamed, so
    /// recipients read Item1 as top, Item2 as left and Item3 as the state.
    /// </summary>
    private WindowSettingsMessage((double top, double left, WindowState windowState) windowSettings) 
       : base(windowSettings)
    {
    }

    public static WindowSettingsMessage Create(double top, double left, WindowState windowState)
    {
        return new WindowSettingsMessage((top, left, windowState));
    }
    #endregion
}

public class RefreshMessage
{
    #region private Methods

    private RefreshMessage()
    {
    }
    #endregion

    #region Public Methods
    public static RefreshMessage Create()
    {
        return new RefreshMessage();
    }
    #endregion
}
