/*
 * Written for this project: while true, lap selection is held back; when it turns false, TrackReportView refreshes the report after the settings changed.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class PreventLapSelectionMessage : ValueChangedMessage<bool>
{
    private PreventLapSelectionMessage(bool preventLapSelection) : base(preventLapSelection)
    {
    }

    public static PreventLapSelectionMessage Create(bool preventLapSelection)
    {
        return new(preventLapSelection);
    }
}
