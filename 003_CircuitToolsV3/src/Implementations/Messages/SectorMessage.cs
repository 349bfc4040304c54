/*
 * Sends a sector number, or a clear request that also carries zero.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SectorMessage : ValueChangedMessage<int>
{
    #region Private Methods

    private SectorMessage(int sectorNumber) 
       : base(sectorNumber)
    {
    }

    /// <summary>
    /// Value is 0 here as well, so recipients must check ForceClear to tell Create() apart from
    /// Create(0).
    /// </summary>
    private SectorMessage() 
       : base(0)
    {
        ForceClear = true;
    }
    #endregion

    #region Public Methods

    public static SectorMessage Create(int sectorNumber)
    {
        return new SectorMessage(sectorNumber);
    }

    public static SectorMessage Create()
    {
        return new SectorMessage();
    }
    #endregion

    public bool ForceClear { get; }
}
