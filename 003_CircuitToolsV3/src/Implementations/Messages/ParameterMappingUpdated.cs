/*
 * Written for this project: sent by ParameterMappingModel when a maths-channel parameter becomes
 * dirty; it carries the parameter's name.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ParameterMappingUpdated : ValueChangedMessage<string>
{
    private ParameterMappingUpdated(string name) : base(name)
    {
    }

    public static ParameterMappingUpdated Create(string name)
    {
        return new(name);
    }
}
