/*
 * Handles a changed set of start/finish and sector lines and the sector-update path that follows.
 * The message's start/finish entries are turned into user-defined gate split points and stored in
 * settings. The sector generation mode is set to user-defined. When the stored start or finish
 * line differs from the new one, every session's sectors are rebuilt, the reference lap is
 * reselected if it was selected, and the session view mode is set. NewSectors repeats this update
 * path without building user-defined gates, and can be forced to run even when nothing changed.
 * The new lines must be stored in _settingsParameters before UpdateSectorsAsync runs, because each
 * call reads them from there.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Parameters;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Melmevo.Charts;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using Melmevo.MapsLibrary;
using Melmevo.Maths;
using Melmevo.MathsChannel;
using Melmevo.Utilities;
using Melmevo.WPF.Controls;
using APIGridEntry = CircuitToolsV3.Implementations.Models.APIGridEntry;
using LapSector2 = Melmevo.LapTiming.LapSector2;
using SpeedCalculationMethod = CircuitToolsV3.Implementations.Enums.SpeedCalculationMethod;
using static CircuitToolsV3.Implementations.ViewModels.FileDownloaderViewModel;
using IGenericParameters = CircuitToolsV3.Interfaces.Parameters.IGenericParameters;
using ILapViewModel = CircuitToolsV3.Interfaces.ViewModels.ILapViewModel;
using Range = Melmevo.Maths.Range;

#endregion


namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : ServiceBase, IMessageService, IInitializeService,
    IRecipient<FlipAxisEvent>,
    IRecipient<OptimiseEvent>,
    IRecipient<UpdateAPIGridEntriesEvent>,
    IRecipient<LoadChannelsEvent>,
    IRecipient<DownloaderCompletedEvent>,
    IRecipient<MapSelectionChanged>,
    IRecipient<UserDefinedSectorsChanged>,
    IRecipient<SetViewModeEvent>,
    IRecipient<SetSectorsEvent>,
    IRecipient<CreateCtaProjFileEvent>,
    IRecipient<CreateCodeEvent>,
    IRecipient<ExportBmpEvent>,
    IRecipient<PdfGenerator>,
    IRecipient<StartFinishChanged>,
    IRecipient<DownsamplingChanged>,
    IRecipient<LoadDataFilesEvent>,
    IRecipient<SectorsetGenerationModeChanged>,
    IRecipient<ReferenceLapChanged>,
    IRecipient<CreateCloseSectorEvent>,
    IRecipient<CreateChannelEvent>,
    IRecipient<CreateChannelCancelledEvent>,
    IRecipient<CreateCodeCancelledEvent>,
    IRecipient<CreateCtaProjFileCancelledEvent>,
    IRecipient<EditChannelEvent>,
    IRecipient<UpdateChannelsEvent>,
    IRecipient<IgnoreSectorEvent>,
    IRecipient<ResetReferenceLapMessage>,
    IRecipient<SplitTypeChanged>,
    IRecipient<DownloadSelectedMapsEvent>,
    IRecipient<SectorsChangedEvent>,
    IRecipient<SectorOffsetChangedEvent>,
    IRecipient<CreateUncheckedMapEvent>,
    IRecipient<CreateBrakePointChannelEvent>,
    IRecipient<DeletedChannelEvent>,
    IRecipient<ExportSituEvent>,
    IRecipient<ExportSituCancelledEvent>,
    IRecipient<ExpectedVelocityEvent>,
    IRecipient<ExportKmlEvent>,
    IRecipient<ExportKmlCancelledEvent>,
    IRecipient<ExportCsvEvent>,
    IRecipient<ExportCsvCancelledEvent>,
    IRecipient<StartFrequencyChanged>,
    IRecipient<ConsiderTrackDirectionChanged>
{
    // The whole body runs inside a try/catch, so a failure is logged instead of escaping this
    // async void handler.
    public async void Receive(SectorsChangedEvent message)
    {
        try
        {
            // We want to clone the start/ finish because if the centred and width has changed, our application doesn't track this, and it will just change the lines.
            var newStartFinish =
                message.Value.Where(sector => sector.SplitType == SplitType.StartFinish).ToList();
            var apiSectors = new List<SplitPoint>();
            // Gate names are numbered from 1, so they read "UserDefined 1", "UserDefined 2" and so
            // on.
            var sectorCount = 1;
            SplitPoint? lastSplitPoint = null;

            foreach (var sector in newStartFinish)
            {
                // Each entry is compared only with the last point that was added, so only
                // back-to-back repeats within a 1e-11 tolerance are dropped. Any Compare result
                // other than default(ValueIs) counts as a difference. For example, entries A, A, B
                // give two gates, while A, B, A give three.
                if (lastSplitPoint is null ||
                    Maths.Compare(sector.LatitudeMinutes, lastSplitPoint.LatitudeMinutes, 1e-11) != default(ValueIs) ||
                    Maths.Compare(sector.LongitudeMinutes, lastSplitPoint.LongitudeMinutes, 1e-11) != default(ValueIs))
                {
                    // The gate is built from the point and its Minus10 coordinates, using the gate
                    // width from the generic parameters. It is typed UserDefined even though its
                    // source entry is a StartFinish one.
                    apiSectors.Add(SplitPoint.GetEcefSplitPoint(
                        sector.LatitudeMinutes,
                        sector.LongitudeMinutes,
                        sector.LatitudeMinutesMinus10,
                        sector.LongitudeMinutesMinus10,
                        _genericParameters.GateWidthMetres,
                        SplitType.UserDefined,
                        $"UserDefined {sectorCount}"));
                    sectorCount++;
                    // The input entry is remembered, not the built ECEF point, so the next
                    // comparison uses raw latitude and longitude minutes.
                    lastSplitPoint = sector;
                }
            }

            // This runs even when the message had no start/finish entries, which leaves the
            // user-defined sector list empty.
            _settingsParameters.UserDefinedSectors = apiSectors.ToList();

            var startFinish = message.Value.FirstOrDefault(sector => sector.SplitType == SplitType.StartFinish);
            // Finish may be null when the message carries no Finish entry.
            var finish = message.Value.FirstOrDefault(sector => sector.SplitType == SplitType.Finish);

            // Without a start/finish entry, nothing beyond storing the user-defined sectors is
            // done.
            if (startFinish is not null)
            {
                // The mode switch is sent before the comparison, so it happens even when the lines
                // have not changed.
                await SendChangeSectorGenerationModeMessage(SectorGenerationMode.UserDefined);
                // The SplitPoint != operator decides whether the laps are rebuilt. If the lines
                // are unchanged, the sessions keep their current laps.
                if (_settingsParameters.StartFinish != startFinish || _settingsParameters.Finish != finish)
                {
                    _settingsParameters.StartFinish = startFinish;
                    _settingsParameters.Finish = finish;

                    // Sessions are updated one after another, each awaited before the next one
                    // starts.
                    foreach (var session in _settingsParameters.SessionModels)
                    {
                        await UpdateSectorsAsync(session, _settingsParameters.StartFinish, _settingsParameters.Finish);
                    }
                }

                // Get ILaps to keep selection;
                var currentlySelectedLaps = _sessionsParameters.SessionViewModels
                                                               .SelectMany(viewModel => viewModel.LapsViewModels)
                                                               .Where(lap => lap.IsSelected).ToList();

                // A null reference lap counts as not selected.
                if (_sessionsParameters.ReferenceLapViewModel?.IsSelected ?? false)
                {
                    await SelectReferenceLap(true);
                }

                // Creating new SessionViewModels with mismatching LapSectors causes issues, so ensure we're in Basic mode.
                Send(new SetSessionsModeMessage(_sessionsParameters.SessionViewModels.SelectMany(viewModel => viewModel.LapsViewModels)
                                                                   .Any(lap => lap.IsSelected)
                                                    ? SessionMode.Basic
                                                    : SessionMode.Default));
            }
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the handler simply stops at the step that
            // failed.
            RLLogger.GetLogger().LogException(e);
        }
    }

    // Stores the new lines and rebuilds every session's laps, then refreshes the reference lap and
    // the session mode. Passing forceLapRecreation as true rebuilds the laps even when both lines
    // match the stored ones.
    private async Task NewSectors(SplitPoint? newStartFinish, SplitPoint? newFinish, bool forceLapRecreation = false)
    {
        // Both lines must match and no forced rebuild may be requested for the method to skip all
        // work.
        if (_settingsParameters.StartFinish == newStartFinish && _settingsParameters.Finish == newFinish && !forceLapRecreation)
        {
            return;
        }

        // Settings are updated before the loop, because each UpdateSectorsAsync call is passed the
        // stored values.
        _settingsParameters.StartFinish = newStartFinish;
        _settingsParameters.Finish = newFinish;

        foreach (var session in _settingsParameters.SessionModels)
        {
            await UpdateSectorsAsync(session, _settingsParameters.StartFinish, _settingsParameters.Finish);
        }

        // The reference lap is reselected only when it exists and is selected, here without the
        // true argument that the event handler passes.
        if (_sessionsParameters.ReferenceLapViewModel != null && _sessionsParameters.ReferenceLapViewModel.IsSelected)
        {
            await SelectReferenceLap();
        }

        // Creating new SessionViewModels with mismatching Lap Sectors causes issues, so ensure we're in Basic mode.
        Send(new SetSessionsModeMessage(_sessionsParameters.SessionViewModels.SelectMany(viewModel => viewModel.LapsViewModels)
                                                           .Any(lap => lap.IsSelected)
                                            ? SessionMode.Basic
                                            : SessionMode.Default));
    }
}
