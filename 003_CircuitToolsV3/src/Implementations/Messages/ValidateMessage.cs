/*
 * Two payload-less signals, toggle and undo. Each has a private constructor, so instances come
 * only from Create, and recipients act on the message type alone.
 */
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Messages;

public class ToggleMessage
{
    #region private Methods

    private ToggleMessage()
    {
    }
    #endregion

    #region Public Methods

    public static ToggleMessage Create()
    {
        return new ToggleMessage();
    }
    #endregion
}

public class UndoMessage
{
    #region private Methods

    private UndoMessage()
    {
    }
    #endregion

    #region Public Methods

    public static UndoMessage Create()
    {
        return new UndoMessage();
    }
    #endregion
}
