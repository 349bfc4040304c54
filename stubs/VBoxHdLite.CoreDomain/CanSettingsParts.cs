// Replacement written for this project: the outside library cannot be had.
using GalaSoft.MvvmLight.Ioc;
using VBoxHdLite.CoreDomain.Model.CAN;

namespace VBoxHdLite.Model.CAN
{
    /// <summary>CAN bit rates; the value is the rate in bit/s.</summary>
    public enum BaudRateOptionsEnum
    {
        Baud125k = 125000,
        Baud250k = 250000,
        Baud500k = 500000,
        Baud1M = 1000000,
    }

    public class CanBusSettings
    {
        [PreferredConstructor]
        public CanBusSettings() : this(BaudRateOptionsEnum.Baud500k, false, false)
        {
        }

        public CanBusSettings(BaudRateOptionsEnum baudRate, bool termination, bool acknowledgement)
        {
            BaudRate = baudRate;
            Termination = termination;
            Acknowledgement = acknowledgement;
        }

        public BaudRateOptionsEnum BaudRate { get; set; }
        public bool Termination { get; set; }
        public bool Acknowledgement { get; set; }
    }

    /// <summary>
    /// The device's signal slots: <see cref="MultiplexorSlots"/> multiplexors and <see cref="ChannelSlots"/>
    /// channels. Unused slots hold null; signals beyond the slots are dropped.
    /// </summary>
    public class CanSignalsSettings
    {
        public const int MultiplexorSlots = 2;
        public const int ChannelSlots = 8;

        [PreferredConstructor]
        public CanSignalsSettings() : this(Array.Empty<ICanSignal>(), Array.Empty<ICanSignal>())
        {
        }

        public CanSignalsSettings(ICanSignal[] multiplexors, ICanSignal[] channels)
        {
            SetMultiplexors(multiplexors.ToList());
            SetChannels(channels.ToList());
        }

        public ICanSignal[] Multiplexors { get; private set; }
        public ICanSignal[] Channels { get; private set; }

        public void SetMultiplexors(List<ICanSignal> multiplexors) => Multiplexors = ToSlots(multiplexors, MultiplexorSlots);

        public void SetChannels(List<ICanSignal> channels) => Channels = ToSlots(channels, ChannelSlots);

        private static ICanSignal[] ToSlots(List<ICanSignal> signals, int slots)
        {
            var result = new ICanSignal[slots];
            signals.Take(slots).ToArray().CopyTo(result, 0);
            return result;
        }
    }

    /// <summary>
    /// Links the settings model's CAN part with the CAN domain the host shares between its views.
    /// </summary>
    public interface ICanDomainToViewModelMapper
    {
        void ClearModel();
        void LoadSignalsToDomainSharedModel(CanSignalsSettings signalsSettings);
        (List<ICanSignal> multiplexors, List<ICanSignal> signals) GetCanSignals();
        bool SendAcknowledgement { get; set; }
        BaudRateOptionsEnum BaudRate { get; set; }
        bool NotifyOfTermination { get; set; }
        string VehicleDatabaseVersion { get; }
    }

    public class CanDomainToViewModelMapper : ICanDomainToViewModelMapper
    {
        private readonly CanDomainModel _domain;

        public CanDomainToViewModelMapper(CanDomainModel domain)
        {
            _domain = domain;
        }

        public void ClearModel() => _domain.Clear();

        public void LoadSignalsToDomainSharedModel(CanSignalsSettings signalsSettings)
        {
            _domain.Multiplexors.Clear();
            _domain.Multiplexors.AddRange(signalsSettings.Multiplexors.Where(s => s != null));
            _domain.Signals.Clear();
            _domain.Signals.AddRange(signalsSettings.Channels.Where(s => s != null));
        }

        public (List<ICanSignal> multiplexors, List<ICanSignal> signals) GetCanSignals() => (_domain.Multiplexors.ToList(), _domain.Signals.ToList());

        public bool SendAcknowledgement
        {
            get => _domain.Acknowledgement;
            set => _domain.Acknowledgement = value;
        }

        public BaudRateOptionsEnum BaudRate
        {
            get => _domain.BaudRate;
            set => _domain.BaudRate = value;
        }

        public bool NotifyOfTermination
        {
            get => _domain.Termination;
            set => _domain.Termination = value;
        }

        public string VehicleDatabaseVersion => _domain.VehicleDatabaseVersion;
    }
}
