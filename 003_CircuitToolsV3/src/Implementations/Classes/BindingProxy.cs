/*
 * Holds a column visibility value that starts from the ShowVmaxColumn setting and is replaced by
 * each VisibilityChangedMessage received through the weak messenger. Every instance, including
 * Freezable clones, registers itself on construction and unregisters when finalized.
 */
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;

namespace CircuitToolsV3.Implementations.Classes;

public class BindingProxy : Freezable, IRecipient<VisibilityChangedMessage>
{
    protected override Freezable CreateInstanceCore() => new BindingProxy() { Value = BoolToVisibility() };

    public BindingProxy()
    {
        WeakReferenceMessenger.Default.RegisterAll(this);
        Value = BoolToVisibility();
    }

    ~BindingProxy() => WeakReferenceMessenger.Default.UnregisterAll(this);

    /// <summary>
    /// Takes message.Value as given, overwriting the value derived from the setting.
    /// </summary>
    public void Receive(VisibilityChangedMessage message) => Value = message.Value;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(object), typeof(BindingProxy), new PropertyMetadata(Visibility.Collapsed));

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private static Visibility BoolToVisibility()
    {
        var settings = IServiceHelper.GetService<IGeneralSettingsModel>();
        return !settings.ShowVmaxColumn ? Visibility.Collapsed : Visibility.Visible;
    }
}
