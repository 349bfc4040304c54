/*
 * Holds state shared across all loaded sessions. This covers the session list, the known circuits,
 * the circuit's split points (start/finish, finish, pit entrance and exit, sectors and splits),
 * the ideal lap and its sources, and the sampling settings. Replacing a property notifies
 * observers, but changing a list in place does not.
 */
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Models
{
    public class SessionsModel : ObservableObject, ISessionsModel
    {
        /// <summary>
        /// Readonly with a get-only property, so the same list instance lasts for the object's
        /// lifetime. Callers add and remove sessions in place, which raises no change notification.
        /// </summary>
        private readonly List<ISessionModel> sessionModelsBackingField = new List<ISessionModel>();
        public List<ISessionModel> SessionModels => sessionModelsBackingField;
        public List<ICircuitModel> CircuitModels { get; set; } = new List<ICircuitModel>();
        private string circuitNameBackingField = string.Empty;
        public string CircuitName { get => circuitNameBackingField; set => SetProperty(ref circuitNameBackingField, value); }
        private List<SplitPoint> sectorsBackingField = new List<SplitPoint>();
        public List<SplitPoint> Sectors { get => sectorsBackingField; set => SetProperty(ref sectorsBackingField, value); }
        private List<SplitPoint> userDefinedSectorsBackingField = new List<SplitPoint>();
        public List<SplitPoint> UserDefinedSectors { get => userDefinedSectorsBackingField; set => SetProperty(ref userDefinedSectorsBackingField, value); }
        /// <summary>
        /// Unlike the other lists, this one starts null until it is assigned.
        /// </summary>
        private List<System.Windows.Point> userDefinedCircuitLayoutSamplesBackingField;
        public List<System.Windows.Point> UserDefinedCircuitLayoutSamples { get => userDefinedCircuitLayoutSamplesBackingField; set => SetProperty(ref userDefinedCircuitLayoutSamplesBackingField, value); }
        private List<(int SessionIndex, int LapNumber)> idealLapSourcesBackingField = new List<(int SessionIndex, int LapNumber)>();
        public List<(int sessionIndex, int lapIndex)> IdealLapSources { get => idealLapSourcesBackingField; set => SetProperty(ref idealLapSourcesBackingField, value); }

        private ILapModel idealLapModelBackingField;
        public ILapModel IdealLapModel { get => idealLapModelBackingField; set => SetProperty(ref idealLapModelBackingField, value); }
        private List<double> aviStartTimesBackingField = new List<double>();
        public List<double> AviStartTimes { get => aviStartTimesBackingField; set => SetProperty(ref aviStartTimesBackingField, value); }
        private int sampleRateBackingField;
        public int SampleRate { get => sampleRateBackingField; set => SetProperty(ref sampleRateBackingField, value); }

        /// <summary>
        /// Defaults to 0 here, whereas SessionModel starts its interval at NaN.
        /// </summary>
        private double sampleIntervalBackingField;
        public double SampleInterval { get => sampleIntervalBackingField; set => SetProperty(ref sampleIntervalBackingField, value); }

        private SplitPoint startFinishBackingField;
        public SplitPoint StartFinish { get => startFinishBackingField; set => SetProperty(ref startFinishBackingField, value); }

        private SplitPoint finishBackingField;
        public SplitPoint Finish { get => finishBackingField; set => SetProperty(ref finishBackingField, value); }

        private SplitPoint pitEntranceBackingField;
        public SplitPoint PitEntrance { get => pitEntranceBackingField; set => SetProperty(ref pitEntranceBackingField, value); }

        private SplitPoint pitExitBackingField;
        public SplitPoint PitExit { get => pitExitBackingField; set => SetProperty(ref pitExitBackingField, value); }

        private List<SplitPoint> splitsBackingField = new List<SplitPoint>();
        public List<SplitPoint> Splits { get => splitsBackingField; set => SetProperty(ref splitsBackingField, value); }

        /// <summary>
        /// Evaluated on every read and never notified. It returns the first circuit with IsSelected
        /// set, or null when none is selected or the list is empty.
        /// </summary>
        public ICircuitModel CurrentCircuit => CircuitModels.FirstOrDefault(x => x.IsSelected);
    }
}
