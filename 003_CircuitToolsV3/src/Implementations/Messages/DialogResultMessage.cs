/*
 * Carries a System.Windows.Forms DialogResult as its Value; build it through Create, since the
 * constructor is private.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class DialogResultMessage : ValueChangedMessage<System.Windows.Forms.DialogResult> {
    private DialogResultMessage(System.Windows.Forms.DialogResult dialogResult) : base(dialogResult)
    {
    }

    public static DialogResultMessage Create(System.Windows.Forms.DialogResult dialogResult) => new(dialogResult);
}
