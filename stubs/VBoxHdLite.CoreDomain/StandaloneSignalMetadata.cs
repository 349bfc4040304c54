// Replacement written for this project: the outside library cannot be had.
namespace VBoxHdLite.CoreDomain.Model.CAN
{
    /// <summary>
    /// Names of a CAN signal as stored in a configuration image, apart from its decoding.
    /// </summary>
    public class StandaloneSignalMetadata
    {
        public StandaloneSignalMetadata(string name, string source, string units, bool isMultiplexor, bool isEncrypted)
        {
            Name = name;
            Source = source;
            Units = units;
            IsMultiplexor = isMultiplexor;
            IsEncrypted = isEncrypted;
        }

        public string Name { get; }
        public string Source { get; }
        public string Units { get; }
        public bool IsMultiplexor { get; }
        public bool IsEncrypted { get; }
    }
}
