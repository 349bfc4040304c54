/*
 * Carries the session model reference passed to Create as Value; nothing here checks it for null,
 * and only Create builds instances.
 */
using CircuitToolsV3.Interfaces.Models;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SessionModelUpdateMessage : ValueChangedMessage<ISessionModel>
{
    private SessionModelUpdateMessage(ISessionModel iSessionModel) : base(iSessionModel)
    {
    }

    public static SessionModelUpdateMessage Create(ISessionModel iSessionModel)
    {
        return new(iSessionModel);
    }
}
