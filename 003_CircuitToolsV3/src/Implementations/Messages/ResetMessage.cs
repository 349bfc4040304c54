/*
 * A payload-less reset signal, created only through Create because its constructor is private.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ResetMessage
{
    #region private Methods

    private ResetMessage()
    {
    }

    #endregion

    #region Public Methods

    public static ResetMessage Create()
    {
        return new ResetMessage();
    }
    #endregion
}
