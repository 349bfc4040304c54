/*
 * Carries a WPF Key together with its ModifierKeys as a named tuple Value, so receivers read
 * Value.Key and Value.ModifierKeys.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class KeyPressMessage : ValueChangedMessage<(Key Key, ModifierKeys ModifierKeys)> {
    private KeyPressMessage((Key key, ModifierKeys modifierKeys) value) : base(value) {
    }

    public static KeyPressMessage Create(Key key, ModifierKeys modifierKeys) => new((key,modifierKeys));
}
