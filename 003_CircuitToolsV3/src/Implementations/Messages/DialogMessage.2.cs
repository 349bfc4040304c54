/*
 * Carries a dialog's message text and title, without any messenger base type.
 */
using System.Windows;

namespace CircuitToolsV3.Implementations.Messages;

internal class DialogMessage
{
    public string Title { get; }
    public string Message { get; }

    #region Private Methods

    /// <summary>
    /// Message comes first and title second; both are strings, so swapped arguments still compile
    /// and silently swap the two fields.
    /// </summary>
    private DialogMessage(string message, string title)
    {
        Title = title;
        Message = message;
    }
    #endregion

    #region Public Methods

    public static DialogMessage Create(string message, string title)
    {
        return new DialogMessage(message, title);
    }
    #endregion
}
