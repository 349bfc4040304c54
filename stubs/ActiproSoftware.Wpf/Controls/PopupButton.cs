// Plain stand-in written for this project: a button that opens its popup content below itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ActiproSoftware.Windows.Controls;

public class PopupButton : System.Windows.Controls.Button
{
    public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
        nameof(PopupContent), typeof(object), typeof(PopupButton), new PropertyMetadata(null, OnPopupContentChanged));

    public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
        nameof(IsPopupOpen), typeof(bool), typeof(PopupButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    private readonly Popup popup;

    public PopupButton()
    {
        popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
        popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsPopupOpen)) { Source = this, Mode = BindingMode.TwoWay });
    }

    public object PopupContent
    {
        get => GetValue(PopupContentProperty);
        set => SetValue(PopupContentProperty, value);
    }

    public bool IsPopupOpen
    {
        get => (bool)GetValue(IsPopupOpenProperty);
        set => SetValue(IsPopupOpenProperty, value);
    }

    private static void OnPopupContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (PopupButton)d;
        button.popup.Child = e.NewValue as UIElement ?? new ContentControl { Content = e.NewValue };
    }

    /// <summary>Clicking toggles the popup, then runs any command as an ordinary button.</summary>
    protected override void OnClick()
    {
        if (PopupContent != null)
            IsPopupOpen = !IsPopupOpen;
        base.OnClick();
    }
}
