/*
 * Models one loaded session. It holds the session's laps, the ideal lap and where that lap came
 * from, the channel definitions grouped by kind, video and note data, and its start/finish split
 * points. JSON serialisation is opt-in, so only Key, DisplayName and SortDescriptions are saved.
 * Everything else exists only at run time. Properties set through SetProperty notify only when the
 * reference is replaced. Adding items to these lists raises nothing.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Melmevo.DataSource;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace CircuitToolsV3.Implementations.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SessionModel : ObservableObject, ISessionModel
    {
        public SessionModel()
        {
            // These dictionaries use the default comparers, so string keys here are
            // case-sensitive.
            StandardChannels = new Dictionary<VBoxChannel, MelmevoChannel>();
            CalculatedChannels = new ConcurrentDictionary<string, MelmevoChannel>();
            CanChannels = new Dictionary<string, MelmevoChannel>();
            MathsChannels = new Dictionary<string, MelmevoChannel>();
        }

        [JsonProperty] public string Key { get; set; } = string.Empty;
        [JsonProperty] public string DisplayName { get; set; } = string.Empty;
        private List<ILapModel> lapModelsBackingField = new List<ILapModel>();
        public List<ILapModel> LapModels { get => lapModelsBackingField; set => SetProperty(ref lapModelsBackingField, value); }

        [JsonProperty] public List<SortDescription> SortDescriptions { get; set; } = new List<SortDescription>();
        private ILapModel idealLapModelBackingField;
        public ILapModel IdealLapModel { get => idealLapModelBackingField; set => SetProperty(ref idealLapModelBackingField, value); }
        /// <summary>
        /// NaN until a loader sets it, which tells an unset interval apart from a real value.
        /// </summary>
        public double SampleInterval { get; set; } = double.NaN;

        public int SampleRate { get; set; }

        public List<double> AviStartTimes { get; set; } = new List<double>();

        /// <summary>
        /// Each entry pairs a session index with a lap number.
        /// </summary>
        private List<(int SessionIndex, int LapNumber)> idealLapSourcesBackingField = new List<(int SessionIndex, int LapNumber)>();

        public List<(int, int)> IdealLapSources
        {
            get => idealLapSourcesBackingField;
            set => SetProperty(ref idealLapSourcesBackingField, value);
        }

        public string Driver { get; set; } = string.Empty;

        public string Vehicle { get; set; } = string.Empty;

        public string Weather { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        public Dictionary<VBoxChannel, MelmevoChannel> StandardChannels { get; set; }

        public ConcurrentDictionary<string, MelmevoChannel> CalculatedChannels { get; set; }

        public Dictionary<string, MelmevoChannel> CanChannels { get; set; }

        public Dictionary<string, MelmevoChannel> MathsChannels { get; set; }

        public List<IVideoFileInfo> VideoFileInfo { get; set; } = new List<IVideoFileInfo>();

        /// <summary>
        /// Resolved through IServiceHelper when the session object is constructed, so that service
        /// must be registered before any SessionModel is created.
        /// </summary>
        public ILapModel WholeSessionModel { get; set; } = IServiceHelper.GetService<ILapModel>();

        private SplitPoint fileStartFinishBackingField;
        public SplitPoint FileStartFinish { get => fileStartFinishBackingField; set => SetProperty(ref fileStartFinishBackingField, value); }

        private SplitPoint fileFinishBackingField;
        public SplitPoint FileFinish { get => fileFinishBackingField; set => SetProperty(ref fileFinishBackingField, value); }

        public MathsChannelsProcessingData MathsChannelsProcessingData { get; set; }

        public List<CircuitNote> CircuitNotes { get; set; } = new List<CircuitNote>();
        public LapData CustomLapData { get; set; }
    }
}
