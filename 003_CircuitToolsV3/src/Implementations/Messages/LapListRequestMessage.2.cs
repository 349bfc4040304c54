/*
 * Requests the current list of lap view models. A recipient answers with Reply, and reading
 * Response before any reply throws.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Messages;

public class LapListRequestMessage : RequestMessage<List<ILapViewModel>>
{
    #region Private Methods

    private LapListRequestMessage()
    {
    }
    #endregion

    #region Public Methods

    public static LapListRequestMessage Create()
    {
        return new LapListRequestMessage();
    }
    #endregion
}
