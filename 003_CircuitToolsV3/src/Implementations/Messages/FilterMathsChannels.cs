/*
 * Written for this project: carries the library filter text to MathsChannelService.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class FilterMathsChannels : ValueChangedMessage<string>
{
    private FilterMathsChannels(string filter) : base(filter)
    {
    }

    public static FilterMathsChannels Create(string filter)
    {
        return new(filter);
    }
}
