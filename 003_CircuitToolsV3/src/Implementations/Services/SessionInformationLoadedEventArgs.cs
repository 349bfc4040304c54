/*
 * Carries the loaded session information to handlers of the open-dialogue service's
 * SessionInformationLoaded event.
 */
namespace CircuitToolsV3.Implementations.Services;

public class SessionInformationLoadedEventArgs
{
    public readonly CircuitTools.SessionInformationViewModel SessionInformation;

    public SessionInformationLoadedEventArgs(CircuitTools.SessionInformationViewModel sessionInformation)
    {
        SessionInformation = sessionInformation;
    }
}
