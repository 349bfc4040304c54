/*
 * Carries a list of ChannelWrapper items as its Value and is built only through Create. ToString
 * reports only the checked items in that list.
 */
using System.Linq;
using System.Text;
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ChannelsSelectionMessage : ValueChangedMessage<List<ChannelWrapper>> {
    private ChannelsSelectionMessage(List<ChannelWrapper> value) : base(value) {
    }

    public static ChannelsSelectionMessage Create(List<ChannelWrapper> channelWrappers) => new(channelWrappers);

    public override string ToString() {
        StringBuilder stringBuilder = new("ChannelsSelectionMessage: { ");
        // Unchecked entries are skipped, so two wrappers of which only the one named A is checked
        // render as "ChannelsSelectionMessage: { A }". With none checked the braces enclose two
        // spaces.
        stringBuilder.Append(string.Join(",", Value.Where(x => x.IsChecked).Select(x => x.DisplayName)));
        stringBuilder.Append(" }");

        return stringBuilder.ToString();
    }
}
