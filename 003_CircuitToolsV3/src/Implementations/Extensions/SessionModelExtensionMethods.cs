/*
 * Sets up circuit selection for the sessions model, copies shared settings from it into a session
 * model, and looks up a session's whole-session lap data and its channels. Services come from
 * IServiceHelper.GetService, so these methods rely on the needed view models and session model
 * being registered there. SelectCircuit writes to the main view model and to the sessions model's
 * start and finish splits, while the lookups only read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;


namespace CircuitToolsV3.Implementations.Extensions
{
    public static class SessionModelExtensionMethods
    {
        public static void SelectCircuit(this ISessionModel iSessionModel, ISessionsModel iSessionsModel)
        {
            IMainViewModel iMainViewModel = IServiceHelper.GetService<IMainViewModel>();

            // Runs only when no session is loaded yet; otherwise the current circuit and splits
            // stay as they are.
            if (iSessionsModel.SessionModels.Count <= 0)
            {
                iMainViewModel.AvailableCircuitLayouts = new ObservableCollection<ICircuitModel>(iSessionsModel.CircuitModels.ToList());

                ICircuitModel? autoSelectedCircuit =
                    iSessionsModel.CircuitModels.FirstOrDefault(c => c.IsSelected);

                // If no circuit is flagged as selected, the first one is flagged and chosen; an
                // empty circuit list leaves AvailableCircuitLayouts empty and returns at the next
                // check.
                if (autoSelectedCircuit == null &&
                    iSessionsModel.CircuitModels.Any())
                {
                    iSessionsModel.CircuitModels[0].IsSelected = true;
                    autoSelectedCircuit = iSessionsModel.CircuitModels[0];
                }

                if (autoSelectedCircuit == null) return;

                // Matches by name ignoring case, so "Track A" finds "TRACK A"; with no match,
                // neither selection nor splits change.
                ICircuitModel? circuitToSelect =
                    iMainViewModel.AvailableCircuitLayouts.FirstOrDefault(c =>
                        string.Equals(c.Name, autoSelectedCircuit.Name, StringComparison.InvariantCultureIgnoreCase));

                if (circuitToSelect != null)
                {
                    circuitToSelect.IsSelected = true;

                    foreach (ICircuitModel circuit in iMainViewModel.AvailableCircuitLayouts)
                    {
                        // Only circuits equal to the chosen one stay selected, which clears any
                        // flag set earlier on another circuit.
                        circuit.IsSelected = circuit.Equals(circuitToSelect);
                    }

                    iMainViewModel.CurrentCircuit = circuitToSelect;
                    // ??= keeps splits already chosen; otherwise the first Auto, Start or
                    // StartFinish split and the first Finish split are taken, and either may stay
                    // null.
                    iSessionsModel.StartFinish ??= circuitToSelect.OriginalSplits.FirstOrDefault(x => x.Type is SplitType.Auto or SplitType.Start or SplitType.StartFinish);
                    iSessionsModel.Finish ??= circuitToSelect.OriginalSplits.FirstOrDefault(x => x.Type is SplitType.Finish);
                }
            }
        }

        public static ISessionModel CloneToSessionModel(this ISessionsModel iSessionsModel)
        {
            ISessionModel iSessionModel = IServiceHelper.GetService<ISessionModel>();
            iSessionModel.IdealLapSources = iSessionsModel.IdealLapSources;
            iSessionModel.AviStartTimes = iSessionsModel.AviStartTimes;

            iSessionModel.IdealLapModel = iSessionsModel.IdealLapModel;

            iSessionModel.SampleInterval = iSessionsModel.SampleInterval;
            iSessionModel.SampleRate = iSessionsModel.SampleRate;

            // Video files come from the first existing session, or an empty list when there is
            // none.
            iSessionModel.VideoFileInfo = iSessionsModel.SessionModels.Any()
                ? iSessionsModel.SessionModels[0].VideoFileInfo
                : new List<IVideoFileInfo>();

            return iSessionModel;
        }

        public static (ILapModel lapModel, ILapViewModel lapViewModel)? GetWholeSessionModelAndViewModel(this ISessionModel iSessionModel)
        {
            ISessionViewModel? iSessionViewModel = IServiceHelper.GetService<ISessionsViewModel>().SessionViewModels.FirstOrDefault(s =>
                string.Equals(s.Key, iSessionModel.Key));

            // The outer result is never null as written; a session with no view model of the same
            // Key gives null as the second item.
            return iSessionViewModel != null
                ? (iSessionModel.WholeSessionModel, iSessionViewModel.WholeSessionViewModel)
                : (iSessionModel.WholeSessionModel, null);
        }

        public static MelmevoChannel? GetChannel(this ISessionModel iSessionModel, VBoxChannel channel)
        {
            iSessionModel.StandardChannels.TryGetValue(channel, out MelmevoChannel? returnChannel);
            return returnChannel;
        }

        public static MelmevoChannel? GetChannel(this ISessionModel iSessionModel, string channelName)
        {
            // Lookup order is CAN, then calculated, then maths channels, so a name found in
            // several of them resolves to the CAN channel; the result is null if none has it.
            iSessionModel.CanChannels.TryGetValue(channelName, out MelmevoChannel? returnChannel);

            if (returnChannel == null)
            {
                iSessionModel.CalculatedChannels.TryGetValue(channelName, out returnChannel);

                if (returnChannel == null)
                {
                    iSessionModel.MathsChannels.TryGetValue(channelName, out returnChannel);
                }
            }

            return returnChannel;
        }
    }
}
