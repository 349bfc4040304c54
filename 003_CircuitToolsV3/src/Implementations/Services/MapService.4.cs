/*
 * Keeps the track map in step with messenger messages. Each cursor change rebuilds the map's
 * right-click menu and, unless video playback has pinned the cursor, moves the lap cursor through
 * a 50 ms throttle. Starting playback records a synced cursor value, and stopping it clears that
 * value and reloads the map. The fields _pendingMapCursorOverride, _lastMapCursorUpdateAt and
 * _mapCursorGen are shared between the calling thread and the delayed tasks. Font changes rescale
 * corner labels and note markers, and the nested types hold each note's elements, drag callbacks
 * and per-layer tags.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Melmevo.Core;
using Melmevo.DataTypes.Win;
using Melmevo.DataTypes.Win.Properties;
using Melmevo.MapsLibrary;
using Melmevo.MapsLibrary.Win.ViewModels;
using Melmevo.Maths;
using Melmevo.Utilities;
using Melmevo.Utilities.Win.ExtensionMethods;
using Melmevo.WPF.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MapService : ServiceBase, IMapService, IInitializeService,
    IRecipient<CursorChangedMessage>,
    IRecipient<CursorRequestedMessage>,
    IRecipient<FontSizeChangedMessage>,
    IRecipient<CircuitInsightsChangedMessage>,
    IRecipient<CircuitNoteSelectedMessage>,
    IRecipient<PlayerStateChangedMessage>,
    IRecipient<RefreshLayoutsRequestedMessage>
{
    /// <summary>
    /// Cursor updates closer together than this are merged into a single trailing update.
    /// </summary>
    private static readonly TimeSpan MapCursorThrottleInterval = TimeSpan.FromMilliseconds(50);

    private readonly object _mapCursorLock = new();
    private readonly object _mapCursorApplyLock = new();

    /// <summary>
    /// Built once and shared by every note marker, so each draw does not allocate new brushes.
    /// </summary>
    private static readonly Brush NoteRestBrush = CreateBrush(255, 255, 255);
    private static readonly Brush NoteHoverBrush = CreateBrush(232, 236, 244);
    private static readonly Brush NoteBorderBrush = CreateBrush(31, 42, 68);
    private static readonly Brush NoteNameBrush = CreateBrush(85, 85, 85);
    private static readonly Brush NoteTextBrush = CreateBrush(90, 98, 115);
    private static readonly ImageSource BlobAmberImage = LoadImageResource("insights-amber");

    /// <summary>
    /// Sets the map's context menu depending on whether the Map is in sector editing mode or not.
    /// </summary>
    private void SetMapColours()
    {
        // In sector-editing mode the menu leaves out the start/finish and pit-lane items, and null
        // entries sit between groups of items.
        if (tp.IsEditingSectors)
        {
            // A new collection is assigned on every call, and Receive(CursorChangedMessage) calls
            // this each time, so the menu is rebuilt on each cursor move.
            tp.Map.ContextMenu = new ObservableCollection<ContextMenuItemViewModel>
            {
                new(Properties.Resources.SectorHighlightingToggle, MapView.ToggleSectorHighlightingCommand),
                null,
                new(Properties.Resources.CentreOnVehicleToggle,
                    new RelayCommand(HandleCentreOnVehicleCapturedFromViewModel)),
                new(Properties.Resources.ResetZoom, MapView.ZoomAndCentreCommand)
            };
            // Returning here stops the full menu below from overwriting the editing menu.
            return;
        }

        tp.Map.ContextMenu = new ObservableCollection<ContextMenuItemViewModel>
        {
            new(Properties.Resources.EditSectors, MapView.EditSectorsCommand),
            new(Properties.Resources.SectorHighlightingToggle, MapView.ToggleSectorHighlightingCommand),
            null,
            new(Properties.Resources.SetStartFinishLine, MapView.SetCustomStartFinishCommand),
            new(Properties.Resources.SetSeparateFinish, MapView.SetSeparateFinishCommand),
            new(Properties.Resources.ResetStartFinish, MapView.DefaultStartFinishCommand),

            null,

            new(Properties.Resources.MarkEntrance, MapView.MarkPitLaneEntranceCommand),
            new(Properties.Resources.MarkExit, MapView.MarkPitLaneExitCommand),
            new(Properties.Resources.ClearPitLane, MapView.ClearPitLaneCommand),

            null,

            new(Properties.Resources.CentreOnVehicleToggle,
                new RelayCommand(HandleCentreOnVehicleCapturedFromMapView)),
            new(Properties.Resources.ResetZoom, MapView.ZoomAndCentreCommand)
        };
    }

    /// <summary>
    /// Adds each selected Data Source (Alias) into a map grouping
    /// Sets the associated data points to that grouping, 
    /// </summary>
    private void SetMapDataOverlayPoints()
    {
        // The map is cleared first so that calling this again does not leave duplicate groups in
        // tp.LapData.
        ClearMap(false);
        // ToList iterates over a copy, so the loop works on a snapshot of the lap pairs taken at
        // this moment.
        foreach (var (lapModel, referenceLapViewModel) in tp.LapModels.ToList())
        {
            var group = CreateMapDataGroup(lapModel, referenceLapViewModel);
            // Laps for which no group is created are skipped.
            if (group != null)
                tp.LapData.Add(group);
        }
    }

    /// <summary>
    /// Both toggle handlers flip the same flag; only the menu that holds them differs.
    /// </summary>
    private void HandleCentreOnVehicleCapturedFromViewModel()
    {
        tp.CenterOnVehicle = !tp.CenterOnVehicle;
    }

    private void HandleCentreOnVehicleCapturedFromMapView()
    {
        tp.CenterOnVehicle = !tp.CenterOnVehicle;
    }

    private async Task RefreshMapAsync()
    {
        await LoadMapAsync(null, true);
    }

    /// <summary>
    /// Started on a background task from Receive(PlayerStateChangedMessage) once playback leaves
    /// the Playing state.
    /// </summary>
    private async Task RefreshMapAfterPlaybackAsync()
    {
        await LoadMapAsync(null, true);
    }

    /// <summary>
    /// The latest override is always stored. Once 50 ms have passed since the last apply, the
    /// cursor is applied at once; otherwise a trailing update is scheduled. For calls at 0, 20 and
    /// 35 ms, the first applies at once, the 20 ms task wakes at 70 and sees a newer generation,
    /// and the 35 ms task applies at 85 with the latest override.
    /// </summary>
    private void HandleCursorUpdate(double? overrideElapsedTime)
    {
        lock (_mapCursorLock)
        {
            _pendingMapCursorOverride = overrideElapsedTime;
            var now = DateTime.Now;
            if (now - _lastMapCursorUpdateAt >= MapCursorThrottleInterval)
            {
                _lastMapCursorUpdateAt = now;
                // Raising the generation makes any pending trailing task exit without applying.
                var immediateGen = ++_mapCursorGen;
                // Copied into a local so the task uses the value stored at this moment.
                var elapsed = _pendingMapCursorOverride;
                // Runs on another task and is not awaited, so the caller returns at once.
                Task.Factory.StartNew(() =>
                {
                    lock (_mapCursorApplyLock)
                    {
                        if (Volatile.Read(ref _mapCursorGen) == immediateGen)
                            ApplyMapCursorPositions(elapsed);
                    }
                });
                return;
            }
        }

        int gen;
        lock (_mapCursorLock)
        {
            gen = ++_mapCursorGen;
        }
        _ = Task.Run(async () =>
        {
            await Task.Delay(MapCursorThrottleInterval);
            double? elapsed;
            lock (_mapCursorLock)
            {
                // A later call has scheduled a newer update, so this one gives way to it.
                if (_mapCursorGen != gen)
                    return;
                _lastMapCursorUpdateAt = DateTime.Now;
                // Read when the delay ends, so the trailing update uses the newest override.
                elapsed = _pendingMapCursorOverride;
            }
            await Task.Factory.StartNew(() =>
            {
                lock (_mapCursorApplyLock)
                {
                    if (Volatile.Read(ref _mapCursorGen) == gen)
                        ApplyMapCursorPositions(elapsed);
                }
            });
        });
    }

    public void Receive(CursorChangedMessage message)
    {
        try
        {
            // While playback has set a synced cursor value, the map cursor is not moved from here,
            // but the menu is still rebuilt.
            if (VideoPlaybackSyncedCursorValue == null)
            {
                double? overrideElapsedTime = null;

                var video = IServiceHelper.GetService<IVideoViewModel>()?.ControllingPlayer;
                // For an "|All" player, the cursor value is scaled by 1000 to compare with
                // StartTimeMilliseconds. For example, 2.5 gives 2500, and with a start of 4000 the
                // elapsed time is forced to 0.
                if (video != null && video.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase) && to.CursorValue*1000 < video.StartTimeMilliseconds)
                {
                    overrideElapsedTime = 0.0;
                }

                HandleCursorUpdate(overrideElapsedTime);
            }

            SetMapColours();
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a failed update does not reach the sender.
            RLLogger.GetLogger().LogException(ex);
        }
    }

    public void SetCursorPosition(double elapsed)
    {
        // Without a matching lap model the cursor is left unchanged.
        var lapModel = GetMapModelFromModifiableLap(true);

        if (lapModel == null)
            return;

        var positionIndex = lapModel.FindPositionAtTime(elapsed);
        // The index is cast to int, so a result of 41.7 selects data point 41.
        lapModel.Cursor = lapModel.DataPoints[(int)positionIndex];
    }

    public void Receive(FontSizeChangedMessage message)
    {
        IMainViewModel mainViewModel = IServiceHelper.GetService<IMainViewModel>();
        double mainFontSize = mainViewModel.FontSize;
        // Note text is one point smaller than the main font and never below 1; for example, 12
        // gives 11 and 1.5 gives 1.
        double noteFontSize = Math.Max(1, mainFontSize - 1);
        foreach (MapCornerLabel label in cornerLabelsByIndex.Values)
        {
            label.FontSize = mainFontSize;
        }
        foreach (CircuitNoteMarker marker in circuitNoteMarkersByKey.Values)
        {
            // A marker's elements may be missing, so each one is checked before it is resized.
            if (marker.Header != null)
            {
                marker.Header.FontSize = mainFontSize;
            }
            if (marker.Arrow != null)
            {
                marker.Arrow.FontSize = mainFontSize;
            }
            if (marker.TextBlock != null)
            {
                marker.TextBlock.FontSize = noteFontSize;
            }
            if (marker.Label != null)
            {
                // Run after the new sizes are set so that the label border fits the resized text.
                ResizeNoteLabelToText(marker, marker.Label);
            }
        }
    }

    public void Receive(PlayerStateChangedMessage message)
    {
        if (message.Value == PlayerState.Playing)
        {
            var sessionLapPair = tn.GetSessionModelAndLapModelMatchingKey(to.ReferenceLapKey);
            var lapModel = sessionLapPair.Item2;

            // If no lap matches the reference key, the synced value keeps its previous state.
            if (lapModel == null) return;
            // In SessionMode.All the cursor value is multiplied by the lap's sample rate; for
            // example, 3 with rate 10 gives 30, and otherwise it stays 3.
            VideoPlaybackSyncedCursorValue = (to.CursorValue * (tm.SessionMode == SessionMode.All
                ? lapModel.SampleRate
                : 1));
        }
        else
        {
            VideoPlaybackSyncedCursorValue = null;
            // The reload is started and not awaited.
            Task.Factory.StartNew(RefreshMapAfterPlaybackAsync);
        }
    }

    public void Receive(RefreshLayoutsRequestedMessage message)
    {
        // Only true sets the flag, and false never clears it.
        if (message.Value)
            refreshMapOnLoaded = true;
    }

    public void Receive(CircuitNoteSelectedMessage message)
    {
        HandleCircuitNoteSelected();
    }

    /// <summary>
    /// Holds one note's identifiers and the elements drawn for it, along with its drag offset,
    /// endpoint coordinates, drag state, severity and current text. The element properties may be
    /// null.
    /// </summary>
    private sealed class CircuitNoteMarker
    {
        public required string Key { get; init; }
        public required Guid Tag { get; init; }
        public required string Id { get; init; }
        public required string SessionKey { get; init; }
        public TextBlock TextBlock { get; set; }
        public TextBlock Header { get; set; }
        public TextBlock Arrow { get; set; }
        public Line Leader { get; set; }
        public Border Label { get; set; }
        public Image BlobImage { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double EndpointLat { get; set; }
        public double EndpointLon { get; set; }
        public bool IsDragging { get; set; }
        public CornerInsightSeverity Severity { get; set; }
        public string CurrentText { get; set; } = "";
    }

    private sealed class HeadingCanvas : Canvas
    {
        /// <summary>
        /// Registered as a dependency property with a default of 0, so Heading can take part in WPF
        /// binding.
        /// </summary>
        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register(nameof(Heading), typeof(double), typeof(HeadingCanvas), new PropertyMetadata(0d));

        public double Heading
        {
            get => (double)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }
    }

    /// <summary>
    /// Bundles an element with callbacks that read and write its offset and drag state and that run
    /// when a drag starts and when it ends.
    /// </summary>
    private sealed record DraggableLabel(
        UIElement Element,
        Canvas Canvas,
        Func<double> GetOffsetX,
        Func<double> GetOffsetY,
        Action<double, double> SetOffset,
        Func<bool> GetDragging,
        Action<bool> SetDragging,
        Action OnActivate,
        Action OnCommit);

    /// <summary>
    /// Copies of this struct share the same Tags dictionary, because the dictionary is a reference
    /// type and stays mutable even though the field is readonly.
    /// </summary>
    internal readonly struct MapLayerTags
    {
        public readonly int LayerIndex;
        public readonly Dictionary<string, Guid> Tags;

        public MapLayerTags(int layerIndex)
        {
            LayerIndex = layerIndex;
            Tags = new Dictionary<string, Guid>();
        }
    }
}
