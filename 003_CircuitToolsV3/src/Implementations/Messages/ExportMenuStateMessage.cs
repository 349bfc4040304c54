/*
 * Written for this project: sent by an export menu item with the chosen export; MessageService
 * receives it.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ExportMenuStateMessage : ValueChangedMessage<ExportMenuOptions> {
    private ExportMenuStateMessage(ExportMenuOptions option) : base(option) {
    }

    public static ExportMenuStateMessage Create(ExportMenuOptions option) => new(option);
}
