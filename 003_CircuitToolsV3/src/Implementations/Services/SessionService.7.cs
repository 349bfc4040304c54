/*
 * Once calculated channels are ready, this code picks a reference lap and aligns the session's
 * laps to it. It then awaits two actions through htDxNpvlyjzbm: the first computes the delta, and
 * the second registers the delta channel in the graph's channel library. The library step runs
 * only when no channel of that name is listed yet, and it restores a saved check state and graph
 * index. Any exception is logged without a message box, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.Utilities;
using Melmevo.WPF.Utilities;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using ILapAlignment = CircuitToolsV3.Interfaces.Classes.ILapAlignment;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class SessionService : ServiceBase, ISessionService
    {
        private async Task ICalculatedChannelCompleted()
        {
            try
            {
                // Delta channel is added here.
                IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
                // In SessionMode.All, alignment is always time-based, whatever mode the graph is
                // currently in.
                GraphMode graphMode = aSessionSettings.SessionMode == SessionMode.All ? GraphMode.Time : iGraphViewModel.GraphMode;
                // The ideal lap is used when it is flagged as the reference. Otherwise this takes
                // the first flagged reference (or else the first entry) of all session laps plus
                // the ideal laps of sessions whose key matches IReferenceLapKey.
                ILapViewModel? iReferenceLapViewModel = aWholeSessionViewModel.IdealLapViewModel?.IsReferenceLap == true ?
                aWholeSessionViewModel.IdealLapViewModel :
                aWholeSessionViewModel.SessionViewModels.SelectMany(s => s.LapViewModels).Union(aWholeSessionViewModel.SessionViewModels.Where(x => string.Equals(x.Key, IReferenceLapKey, StringComparison.CurrentCultureIgnoreCase)).Select(x => x.IdealLapViewModel)).
                ToList().OrderByDescending(l => l?.IsReferenceLap == true).FirstOrDefault();
                // Returns before any alignment when there is no candidate or its key has no lap
                // model.
                if (iReferenceLapViewModel is null || GetLapModel(iReferenceLapViewModel.Key) is not ILapModel iReferenceLapModel)
                {
                    return;
                }
                // This takes every lap of every session, not only checked ones, plus matching
                // sessions' ideal laps. Union drops repeated entries, but those ideal laps may be
                // null.
                List<ILapViewModel> SelectedLapViewModels = aWholeSessionViewModel.SessionViewModels.SelectMany(s => s.LapViewModels).
                    Union(aWholeSessionViewModel.SessionViewModels.Where(x => string.Equals(x.Key, IReferenceLapKey, StringComparison.CurrentCultureIgnoreCase)).Select(x => x.IdealLapViewModel)).ToList();
                // The whole-session ideal lap joins only when selected, and it is added after the
                // Union, so it is not de-duplicated.
                if (aWholeSessionViewModel.IdealLapViewModel is not null && aWholeSessionViewModel.IdealLapViewModel.IsSelected)
                {
                    SelectedLapViewModels.Add(aWholeSessionViewModel.IdealLapViewModel);
                }
                List<ILapModel> selected = [];
                // Null entries and keys without a lap model are skipped, so the selected list may
                // be shorter than the view-model list.
                foreach (ILapViewModel? lap in SelectedLapViewModels)
                {
                    if (lap is null || GetLapModel(lap.Key) is not ILapModel lapModel)
                    {
                        continue;
                    }
                    selected.Add(lapModel);
                }
                // Alignment runs synchronously before the delta action is awaited, using the gate
                // width from session settings.
                IServiceHelper.GetService<ILapAlignment>().AlignLaps(selected, iReferenceLapModel, 0, aSessionSettings.GateWidthMetres, graphMode);
                await htDxNpvlyjzbm(() => ICalculateDelta(iReferenceLapModel, selected));
                await htDxNpvlyjzbm(() =>
                {
                    // A missing localization gives an empty name, which is then matched like any
                    // other name.
                    string deltaChannelName = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;
                    MelmevoChannel? deltaChannel = null;
                    // Refresh Channel Library.
                    // Need to refresh the channel library to view and select new channel just created.
                    if (!iGraphViewModel.ChannelListRoot.GetChannels().Any(c => string.Equals(c.Channel.Channel.Name, deltaChannelName, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // The delta channel is read from the session with the most laps. With no
                        // sessions, `?? false` means nothing is added.
                        if (aWholeSessionModel.SessionModels.MaxBy(s => s.LapModels.Count)?.CalculatedChannels.
                            TryGetValue(deltaChannelName, out deltaChannel) ?? false)
                        {
                            string calculatedSectionName = ChannelTypes.Calculated.LocalizedString();
                            // The section name is compared exactly against the localized name; if
                            // no section matches, the channel is not shown.
                            LibrarySectionModel? calculatedSection = iGraphViewModel.ChannelListRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, calculatedSectionName));
                            if (calculatedSection is not null)
                            {
                                LibraryChannelModel calculatedChannel = LibraryChannelModel.Create(new ChannelWrapper(deltaChannel));
                                calculatedSection.Children.Add(calculatedChannel);
                                // If delta channel is already selected because user saved it as one of the microsector channels, 
                                // it's graphIndex must be different depending on which graphMode the user saved it at.
                                ChannelSettingsChannelModel? savedChannel = IServiceHelper.GetService<IChannelSettingsModel>().SelectedChannels.
                                    FirstOrDefault(c => string.Equals(c.ChannelName, deltaChannelName, StringComparison.CurrentCultureIgnoreCase) && string.Equals(c.GroupName, nameof(ChannelTypes.Calculated), StringComparison.OrdinalIgnoreCase));
                                // The saved entry must match the delta name case-insensitively,
                                // and its group must equal the enum name "Calculated", not the
                                // localized one.
                                if (savedChannel is not null)
                                {
                                    // Update library channel's selection.
                                    calculatedChannel.IsChecked = true;
                                    // Both the library node and the wrapped channel are checked,
                                    // so the tree and the graph stay consistent.
                                    calculatedChannel.Channel.IsChecked = true;
                                    // Re-assign existing channel's graph indices.
                                    calculatedChannel.Channel.GraphIndex = savedChannel.GraphIndex;
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures in either awaited action also land here and are only logged.
                RLLogger.GetLogger().LogException(ex, showMessageBox: false);
            }
        }
    }
}
