/*
 * Carries an optional LabelVisibility, and IsSet tells receivers whether the sender gave one.
 */
using ActiproSoftware.Windows.Controls.Charts;

namespace CircuitToolsV3.Implementations.Messages;

public class LabelVisibilityMessage
{
    private LabelVisibilityMessage() { }

    public LabelVisibility LabelVisibility { get; private set; }

    /// <summary>
    /// False from the parameterless Create, which leaves LabelVisibility at its enum default, so
    /// check IsSet before reading LabelVisibility.
    /// </summary>
    public bool IsSet { get; private set; }

    public static LabelVisibilityMessage Create()
    {
        return new();
    }

    public static LabelVisibilityMessage Create(LabelVisibility labelVisibility)
    {
        return new() { LabelVisibility = labelVisibility, IsSet = true };
    }
}
