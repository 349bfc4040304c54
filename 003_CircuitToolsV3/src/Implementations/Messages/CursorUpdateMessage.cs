/*
 * Reports a cursor phase (Start, Update, Reset or End) as Value, with optional start and end
 * cursor positions. Create with no arguments gives Update with both positions null, so receivers
 * must handle missing positions.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class CursorUpdateMessage : ValueChangedMessage<CursorUpdateMessage.UpdateState>
{
    /// <summary>
    /// Null when the sender gave no start position; the end position behaves the same way.
    /// </summary>
    public readonly double? StartCursorValue;
    public readonly double? EndCursorValue;

    private CursorUpdateMessage(UpdateState updateState, double? startCursorValue, double? endCursorValue) : base(updateState)
    {
        StartCursorValue = startCursorValue;
        EndCursorValue = endCursorValue;
    }

    public static CursorUpdateMessage Create(UpdateState updateState = UpdateState.Update, double? startCursorValue = null, double? endCursorValue = null)
    {
        return new(updateState, startCursorValue, endCursorValue);
    }

    public enum UpdateState
    {
        Start,
        Update,
        Reset,
        End
    }
}
