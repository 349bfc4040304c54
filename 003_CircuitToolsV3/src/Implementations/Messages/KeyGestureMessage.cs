/*
 * Carries a key together with its modifier keys as one tuple.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class KeyGestureMessage : ValueChangedMessage<(Key, ModifierKeys)>
{
    #region Public Methods

    private KeyGestureMessage((Key, ModifierKeys) value) 
       : base(value)
    {
    }


    /// <summary>
    /// Packs the two separate arguments into the tuple, so recipients read Value.Item1 as the key
    /// and Value.Item2 as the modifiers.
    /// </summary>
    public static KeyGestureMessage Create(Key key, ModifierKeys modifierKeys)
    {
        return new KeyGestureMessage((key, modifierKeys));
    }
    #endregion
}
