/*
 * Internal message holding a dialog title and its message text; Create takes the message first and
 * the title second.
 */
namespace CircuitToolsV3.Implementations.Messages;

internal class DialogMessage {
    public string Title { get; }
    public string Message { get; }

    private DialogMessage(string message, string title) {
        var t = title;
        var m = message;
        Title = t;
        Message = m;
    }

    public static DialogMessage Create(string message, string title) => new(message, title);
}
