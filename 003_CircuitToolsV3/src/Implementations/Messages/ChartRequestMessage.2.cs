/*
 * Requests the XYChart control from whichever recipient replies. The requester reads Response,
 * which throws if nobody has replied, and Create is the only public way to build the request.
 */
using System.Diagnostics.CodeAnalysis;
using ActiproSoftware.Windows.Controls.Charts;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ChartRequestMessage : RequestMessage<XYChart>
{
    #region Private Methods

    private ChartRequestMessage()
    {
    }
    #endregion

    #region Public Methods

    public static ChartRequestMessage Create()
    {
        return new ChartRequestMessage();
    }
    #endregion
}
