// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    /// <summary>
    /// The part a CAN signal plays in multiplexing: an ordinary signal, the multiplexor (selector)
    /// signal, or a signal that is only valid when the multiplexor holds its multiplexor value.
    /// Stored as one byte in device data.
    /// </summary>
    public enum MultiplexorType : byte
    {
        None = 0,
        Multiplexor = 1,
        Multiplexed = 2,
    }
}
