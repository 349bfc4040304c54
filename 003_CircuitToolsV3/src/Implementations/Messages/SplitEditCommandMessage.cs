/*
 * Carries a SplitEditCommandType as its Value, together with an optional CursorValue and an
 * untyped Parameter for commands that need extra data. Create has only the command type as a
 * required argument, and CursorValue and Parameter stay null when it is called with that argument
 * alone.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SplitEditCommandMessage : ValueChangedMessage<SplitEditCommandMessage.SplitEditCommandType> {
    private SplitEditCommandMessage(SplitEditCommandType commandType, double? cursorValue = null, object? parameter = null) : base(commandType) {
        CursorValue = cursorValue;
        Parameter = parameter;
    }

    public static SplitEditCommandMessage Create(SplitEditCommandType commandType, double? cursorValue = null, object? parameter = null) => new(commandType, cursorValue, parameter);

    public double? CursorValue { get; }

    public object? Parameter { get; }

    public enum SplitEditCommandType {
        BeginEdit,
        AddSplit,
        RemoveSplit,
        ClearSplits,
        Save,
        Load,
        Clear,
        Cancel,
        Confirm
    }
}
