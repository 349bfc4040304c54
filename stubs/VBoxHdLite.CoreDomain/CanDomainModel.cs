// Replacement written for this project: the outside library cannot be had.
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.CoreDomain.Model.CAN
{
    /// <summary>
    /// The CAN domain shared by the host's views: bus values, the signals chosen from the vehicle
    /// database, and that database's version.
    /// </summary>
    public class CanDomainModel
    {
        public BaudRateOptionsEnum BaudRate { get; set; } = BaudRateOptionsEnum.Baud500k;
        public bool Termination { get; set; }
        public bool Acknowledgement { get; set; }
        public string VehicleDatabaseVersion { get; set; } = string.Empty;
        public List<ICanSignal> Multiplexors { get; } = new List<ICanSignal>();
        public List<ICanSignal> Signals { get; } = new List<ICanSignal>();

        /// <summary>Drops the signals and the database version; the bus values stay.</summary>
        public void Clear()
        {
            Multiplexors.Clear();
            Signals.Clear();
            VehicleDatabaseVersion = string.Empty;
        }
    }
}
