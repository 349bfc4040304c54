/*
 * Passes a Windows Forms DialogResult, such as OK or Cancel, to recipients as Value; Create is the
 * only way to build one.
 */
using System.Windows.Forms;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class DialogResultMessage : ValueChangedMessage<DialogResult>
{
    #region Private Methods

    private DialogResultMessage(DialogResult dialogResult) 
       : base(dialogResult)
    {
    }

    public static DialogResultMessage Create(DialogResult dialogResult)
    {
        return new DialogResultMessage(dialogResult);
    }
    #endregion
}
