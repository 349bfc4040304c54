// A plain stand-in written for this project: the outside core library cannot be had.
namespace Melmevo.Core
{
    /// <summary>
    /// Whether the internet can be reached. This build makes no internet connections (only the
    /// local machine), so the answer is always no and every feature that needs the internet stays off.
    /// </summary>
    public static class Network
    {
        public static bool InternetAvailable() => false;
    }
}
