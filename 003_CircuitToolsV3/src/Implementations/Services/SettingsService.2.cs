using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;
using System.Globalization;

namespace CircuitToolsV3.Implementations.Services
{
    public class SettingsService : ServiceBase, ISettingsService
    {
        private ISessionsModel _sessionsModel;
        private IGeneralSettingsModel _generalSettingsModel;
        private ISessionsViewModel _sessionsViewModel;
        private IGraphViewModel _graphViewModel;
        private IMainViewModel _mainViewModel;

        public SettingsService(
            ISessionsModel iSessionsModel,
            IGeneralSettingsModel iGeneralSettingsModel,
            ISessionsViewModel iSessionsViewModel,
            IGraphViewModel iGraphViewModel,
            IMainViewModel iMainViewModel)
        {
            _sessionsModel = iSessionsModel;
            _generalSettingsModel = iGeneralSettingsModel;
            _sessionsViewModel = iSessionsViewModel;
            _graphViewModel = iGraphViewModel;
            _mainViewModel = iMainViewModel;
        }

        public void SessionToSettings(ISessionModel? iSessionModel)
        {
            if (!_sessionsModel.CircuitModels.Any())
            {
                // Circuits haven't been loaded yet.
                return;
            }

            // Create a new settings model.
            ISessionSettingsModel iSessionSettingsModel = IServiceHelper.GetService<ISessionSettingsModel>();

            if (iSessionModel == null)
            {
                // This was not called by the SessionsViewModel.

                // Get the selected session path from the session view model.
                string key = _sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.IsSelected)?.Key ?? string.Empty;

                if (string.IsNullOrEmpty(key))
                {
                    // Nothing is selected.
                    return;
                }

                // Find the session model using the key determined from the selected session view model.
                iSessionModel = _sessionsModel.SessionModels.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.InvariantCultureIgnoreCase));

                if (iSessionModel == null)
                {
                    // There isn't a corresponding session model in the session model.
                    return;
                }
            }

            // Fill the settings.
            // StartFinish should be a single string.
            iSessionSettingsModel.StartFinish = GetSplitStrings(_sessionsModel.Splits.AsEnumerable() ?? Array.Empty<SplitPoint>()).FirstOrDefault() ?? string.Empty;

            iSessionSettingsModel.SectorMarkers = GetSplitStrings(_sessionsModel.Sectors);

            iSessionSettingsModel.FriendlyName = iSessionModel.DisplayName;
            iSessionSettingsModel.CircuitName = _sessionsModel.CircuitModels.FirstOrDefault(c => c.IsSelected)?.Name ?? string.Empty;
            iSessionSettingsModel.Path = iSessionModel.Key;

            // Determine, based on a potential unique value in the ISessionSettingsModel
            // (eg session key) if any stored settings match this session.
            int index = _generalSettingsModel.SessionSettings.FindIndex(s => string.Equals(s.Path, iSessionSettingsModel.Path, StringComparison.InvariantCultureIgnoreCase));

            if (index == -1)
            {
                // No stored settings match this session - insert the new settings at the start of the list.
                _generalSettingsModel.SessionSettings.Insert(0, iSessionSettingsModel);
            }
            else
            {
                // A previous entry was found - update it.
                _generalSettingsModel.SessionSettings[index] = iSessionSettingsModel;
            }
        }

        public void SettingsToSession(ISessionModel? iSessionModel)
        {
            bool callingFromSessionChanged = !_sessionsModel.SessionModels.Any();

            if (iSessionModel == null)
            {
                // Find the session model using the key of the selected session view model.
                string key = _sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.IsSelected)?.Key ?? string.Empty;
                iSessionModel = _sessionsModel.SessionModels.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.InvariantCultureIgnoreCase));

                if (iSessionModel == null)
                {
                    // There isn't a corresponding session model in the session model.
                    return;
                }
            }

            // Get the settings for the chosen session.
            ISessionSettingsModel? iSessionSettingsModel = _generalSettingsModel.SessionSettings.FirstOrDefault(s => string.Equals(iSessionModel.Key, s.Path, StringComparison.InvariantCultureIgnoreCase));

            if (callingFromSessionChanged && iSessionSettingsModel == null)
            {
                // There were no stored settings and the user didn't click on a new session to generate a new entry.
                return;
            }

            if (iSessionSettingsModel == null)
            {
                // There were stored settings that are missing and this was called by a property within the settings - do nothing.
                return;
            }

            // There are settings, so load them.
            int lapsCircuitIndex = _sessionsModel.CircuitModels.FindIndex(m => string.Equals(m.Name, iSessionSettingsModel.CircuitName));

            // Set the circuit that the session was recorded at.
            if (callingFromSessionChanged && lapsCircuitIndex > -1)
            {
                for (int i = 0; i < _sessionsModel.CircuitModels.Count; i++)
                {
                    _sessionsModel.CircuitModels[i].IsSelected = i == lapsCircuitIndex;
                }
            }

            // Do not set the session gate and sector definitions from the session settings if they are not specified - the recorded session may not have them.
            // Do not reset the session gate and sector positions to the legacy circuit gate + sector settings - default to nothing and let the user add them from drag handles my mouse click and drag.
            if (!string.IsNullOrEmpty(iSessionSettingsModel.FriendlyName))
            {
                iSessionModel.DisplayName = iSessionSettingsModel.FriendlyName;
            }

            _sessionsModel.Sectors = GetSplits(iSessionSettingsModel.SectorMarkers);

            // Only select the recorded circuit layout if no session settings are active yet.
            if (_generalSettingsModel.ActiveSessionSettings.Count > 0)
            {
                return;
            }

            var layouts = _mainViewModel.AvailableCircuitLayouts;
            var canvasCircuitModel = layouts?.FirstOrDefault(l => string.Equals(l.Name, iSessionSettingsModel.CircuitName, StringComparison.InvariantCultureIgnoreCase));
            if (canvasCircuitModel != null)
            {
                if (layouts != null)
                {
                    foreach (var circuit in layouts)
                    {
                        circuit.IsSelected = circuit.Equals(canvasCircuitModel);
                    }
                }

                // Setting CurrentCircuit will cause the layout to be drawn and also select
                // the associated check box in the circuit selector pane.
                _mainViewModel.CurrentCircuit = canvasCircuitModel;
            }
            _generalSettingsModel.ActiveSessionSettings.Add(iSessionSettingsModel);
        }

        public void SetSettingsModel(ISettingsViewModel iSettingsViewModel)
        {
            if (iSettingsViewModel == null)
            {
                return;
            }
            _generalSettingsModel.AccelerationSmoothing = (uint)iSettingsViewModel.AccelerationSmoothing;
            _generalSettingsModel.AccelerationUnits = iSettingsViewModel.AccelerationUnit;
            _generalSettingsModel.AlwaysShowTrackOutline = iSettingsViewModel.AlwaysShowTrackOutline;
            _generalSettingsModel.AutogenerateIdealLap = iSettingsViewModel.AutogenerateIdealLapVideo;
            _generalSettingsModel.DecimalPlaces = iSettingsViewModel.DecimalPlaces;
            _generalSettingsModel.DistanceUnits = iSettingsViewModel.DistanceUnit;
            _generalSettingsModel.FontSize = iSettingsViewModel.ApplicationFontSize;
            _generalSettingsModel.GateWidthMetres = iSettingsViewModel.GateWidth;
            _generalSettingsModel.GraphLineStyle = iSettingsViewModel.GraphLineStyle;
            _generalSettingsModel.GraphMode = iSettingsViewModel.GraphMode;
            _generalSettingsModel.Culture = iSettingsViewModel.Culture;
            _generalSettingsModel.MapCursorType = iSettingsViewModel.MapCursorType;
            _generalSettingsModel.MapProvider= iSettingsViewModel.MapProvider;
			_generalSettingsModel.NumberOfSectors = iSettingsViewModel.SectorsPerLap;
            _generalSettingsModel.SectorColourPalette = iSettingsViewModel.SectorColourPalette;
            _generalSettingsModel.SectorHighlighting = iSettingsViewModel.SectorHighlighting;
            _generalSettingsModel.SectorTimeFormat = iSettingsViewModel.SectorTimeFormat;
            iSettingsViewModel.IsLapsMode = _generalSettingsModel.SessionMode == SessionMode.Laps;
            _generalSettingsModel.ShowLapNameOnMarquee = iSettingsViewModel.ShowLapNameOnMarquee;
            _generalSettingsModel.MediaPlayerType = iSettingsViewModel.MediaPlayerType;
            _generalSettingsModel.UseVideoFrameRecovery = iSettingsViewModel.UseVideoFrameRecovery;
            _generalSettingsModel.SaveVideoFramesToFile = iSettingsViewModel.SaveVideoFramesToFile;
            _generalSettingsModel.ShowVmaxColumn = iSettingsViewModel.ShowVmaxColumn;
            _generalSettingsModel.SpeedUnits = iSettingsViewModel.SpeedUnit;
            _graphViewModel.GraphMode = iSettingsViewModel.GraphMode;
            _generalSettingsModel.ShowShortLaps = iSettingsViewModel.ShowShortLaps;
            _generalSettingsModel.ShowIncompleteLaps = iSettingsViewModel.ShowUnfinishedLaps;
        }

        public ISettingsViewModel GetSettingsViewModel()
        {
            // Returned view model.
            ISettingsViewModel iSettingsViewModel = IServiceHelper.GetService<ISettingsViewModel>();

            iSettingsViewModel.AccelerationSmoothing = (int)_generalSettingsModel.AccelerationSmoothing;
            iSettingsViewModel.AccelerationUnit = _generalSettingsModel.AccelerationUnits;
            iSettingsViewModel.AlwaysShowTrackOutline = _generalSettingsModel.AlwaysShowTrackOutline;
            iSettingsViewModel.AutogenerateIdealLapVideo = _generalSettingsModel.AutogenerateIdealLap;
            iSettingsViewModel.DecimalPlaces = _generalSettingsModel.DecimalPlaces;
            iSettingsViewModel.DistanceUnit = _generalSettingsModel.DistanceUnits;
            iSettingsViewModel.ApplicationFontSize = _generalSettingsModel.FontSize;
            iSettingsViewModel.GateWidth = _generalSettingsModel.GateWidthMetres;
            iSettingsViewModel.GraphLineStyle = _generalSettingsModel.GraphLineStyle;
            iSettingsViewModel.GraphMode = _generalSettingsModel.GraphMode;
            iSettingsViewModel.IsLapsMode = _generalSettingsModel.SessionMode == SessionMode.Laps;
            iSettingsViewModel.Culture = _generalSettingsModel.Culture;
            iSettingsViewModel.MapCursorType = _generalSettingsModel.MapCursorType;
            iSettingsViewModel.MapProvider = _generalSettingsModel.MapProvider;
            iSettingsViewModel.SectorColourPalette = _generalSettingsModel.SectorColourPalette;
            iSettingsViewModel.SectorHighlighting = _generalSettingsModel.SectorHighlighting;
            iSettingsViewModel.SectorTimeFormat = _generalSettingsModel.SectorTimeFormat;
            iSettingsViewModel.SectorsPerLap = _generalSettingsModel.NumberOfSectors;
            iSettingsViewModel.ShowLapNameOnMarquee= _generalSettingsModel.ShowLapNameOnMarquee;
            iSettingsViewModel.MediaPlayerType = _generalSettingsModel.MediaPlayerType;
            iSettingsViewModel.UseVideoFrameRecovery = _generalSettingsModel.UseVideoFrameRecovery;
            iSettingsViewModel.SaveVideoFramesToFile = _generalSettingsModel.SaveVideoFramesToFile;
            iSettingsViewModel.ShowVmaxColumn = _generalSettingsModel.ShowVmaxColumn;
            iSettingsViewModel.SpeedUnit = _generalSettingsModel.SpeedUnits;
            iSettingsViewModel.ShowShortLaps = _generalSettingsModel.ShowShortLaps;
            iSettingsViewModel.ShowUnfinishedLaps = _generalSettingsModel.ShowIncompleteLaps;
            iSettingsViewModel.IsRebuildRecommended = false;    // By default at startup.

            return iSettingsViewModel;
        }

        private static List<string> GetSplitStrings(IEnumerable<SplitPoint>? splitPoints)
        {
            return splitPoints.Select(s => s.Type + "|" +
                                            "\"" + s.Name + "\"" + "|" +
                                            s.LatitudeMinutes.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "|" +
                                            s.LatitudeMinutesMinus10.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "|" +
                                            s.LongitudeMinutes.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "|" +
                                            s.LongitudeMinutesMinus10.ToDouble(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)).ToList();
        }

        private List<SplitPoint> GetSplits(IEnumerable<string> splitsAsStrings)
        {
            List<SplitPoint> newSplits = new List<SplitPoint>();

            double gateWidth = _generalSettingsModel.GateWidthMetres;

            foreach (string s in splitsAsStrings)
            {
                // Split string format: Type|"Name"|latitude|latitude minus 10|longitude|longitude minus 10
                string[] strings = s.Split('|');

                // Type.
                SplitType type = (SplitType)Enum.Parse(typeof(SplitType), strings[0]);

                // Name.
                string name = strings[1].Trim('\"');

                // Latitude minutes.
                double latitudeDegrees = double.Parse(strings[2], CultureInfo.InvariantCulture);

                // Latitude minutes minus 10.
                double latitudeMinutes = double.Parse(strings[3], CultureInfo.InvariantCulture);

                // Longitude minutes.
                double longitudeDegrees = double.Parse(strings[4], CultureInfo.InvariantCulture);

                // Longitude minutes minus 10.
                double longitudeMinutes = double.Parse(strings[5], CultureInfo.InvariantCulture);

                newSplits.Add(SplitPoint.GetEcefSplitPoint((LatitudeMinutes)latitudeDegrees, (LongitudeMinutes)longitudeDegrees, (LatitudeMinutes)latitudeMinutes, (LongitudeMinutes)longitudeMinutes, gateWidth, type, name));
            }

            return newSplits;
        }
    }
}
