/*
 * Carries the session view model reference passed to Create as Value; nothing here checks it for
 * null, and only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Messages;

public class SessionViewMessage : ValueChangedMessage<ISessionViewModel>
{
    private SessionViewMessage(ISessionViewModel iSessionViewModel) : base(iSessionViewModel)
    {
    }

    public static SessionViewMessage Create(ISessionViewModel iSessionViewModel)
    {
        return new(iSessionViewModel);
    }
}
