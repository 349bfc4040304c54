/*
 * Carries an optional lap key without a messenger base type; Create() with no argument yields a
 * message whose LapKey is null.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class LapKeyMessage
{
    public string? LapKey { get; }

    #region private Methods

    private LapKeyMessage(string? lapKey = null)
    {
        LapKey = lapKey;
    }
    #endregion

    #region Public Methods

    public static LapKeyMessage Create(string? lapKey = null) => new(lapKey);
    #endregion
}
