/*
 * Carries the session model reference passed to Create as Value; nothing here checks it for null
 * before sending.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SessionModelChangedMessage : ValueChangedMessage<ISessionModel>
{
    private SessionModelChangedMessage(ISessionModel iSessionModel) : base(iSessionModel)
    {
    }

    public static SessionModelChangedMessage Create(ISessionModel iSessionModel)
    {
        return new(iSessionModel);
    }
}
