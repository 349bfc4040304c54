using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message carrying a session view model
    /// </summary>
    public class SessionViewModelMessage2 : ValueChangedMessage<ISessionViewModel>
    {
        private SessionViewModelMessage2(ISessionViewModel iSessionViewModel)
            : base(iSessionViewModel)
        {
        }

        /// <summary>
        /// Creates a new <see cref="SessionViewModelMessage2"/> with the input <see cref="ISessionViewModel"/>
        /// </summary>
        /// <param name="iSessionViewModel">An interface providing session information</param>
        /// <returns>A new <see cref="SessionViewModelMessage2"/> instance.</returns>
        public static SessionViewModelMessage2 Create(ISessionViewModel iSessionViewModel)
        {
            return new SessionViewModelMessage2(iSessionViewModel);
        }
    }
}
