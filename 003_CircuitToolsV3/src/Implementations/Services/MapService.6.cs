/*
 * Drives the map view for the reference lap. On initialization it configures the map model and
 * control, hooks position selection, and then refreshes or redraws. Sector-edit messages arrive
 * through Receive, which edits the EditedSectorSplits list on tp, turns confirmed splits into
 * SplitPoint lists sent over the messenger, and then redraws. Redraws run on the WPF dispatcher,
 * and until mapLoaded is set they only update map visibility. Corner-note labels are moved by a
 * nested drag state: it arms on a left press, starts dragging once the pointer passes a movement
 * threshold, and ends on release, on lost capture or on Escape.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.MapsLibrary.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#nullable disable
namespace CircuitToolsV3.Implementations.Services;

public partial class MapService : ServiceBase, IMapService, IInitializeService, 
  IRecipient<SyncTokenMessage>,
  IRecipient<SplitEditCommandMessage>,
  IRecipient<g7Ndwbegonsuu>,
  IRecipient<g7Ndwbegonsvi>,
  IRecipient<BareSignalMessage>,
  IRecipient<g7Ndwbegonsvw>,
  IRecipient<g7Ndwbegonsxb>
{

    private async void MapService_Initialized(
      object sender,
      CircuitToolsV3.Implementations.args.InitializationCompleteEventArgs e)
    {
      // The flag is set before any redraw is requested, because RedrawMapAsync only updates
      // visibility while mapLoaded is false.
      this.mapLoaded = true;
      try
      {
        this.tp.MapModel.TrajectoryMode = TrajectoryMode.None;
        this.tp.MapModel.RouteProvider = RouteProvider.None;
        this.tp.MapModel.CanEditMap = false;
        // The map starts at its minimum zoom, centred on latitude and longitude zero, with no
        // routing, elevation, search or editing.
        this.tp.MapModel.Zoom = this.tp.MapModel.MinZoom;
        this.tp.MapModel.CurrentLocation = new Melmevo.Geodetics.Geodetic?(Melmevo.Geodetics.Geodetic.FromDegrees(0.0, 0.0, 0.0));
        this.tp.MapModel.MapProvider = MapProvider.Mapbox;
        this.tp.MapModel.MapMode = MapMode.Satellite;
        this.tp.MapModel.ElevationProvider = ElevationProvider.None;
        this.tp.MapModel.SearchProvider = SearchProvider.None;
        this.tp.Map.ShowAddWaypointButton = false;
        this.tp.Map.ShowZoomAndCentreMarkers = false;
        this.tp.Map.ShowRoutingModeSelection = false;
        this.tp.Map.ShowMapModeSelection = false;
        this.tp.Map.ShowSearchBox = false;
        this.tp.Map.CanEditWaypoints = false;
        // The right button pans the map, which leaves the left button free for the custom box zoom
        // set just below.
        this.tp.Map.DragButton = new MouseButton[1]
        {
          MouseButton.Right
        };
        this.tp.Map.EnableBoxZoom = false;
        this.tp.Map.EnableCustomBoxZoom = true;
        this.tp.Map.BoxZoomButton = MouseButton.Left;
        this.htDxNpvlyjynp();
        this.ApplySettings();
        // The handler is removed before it is added, so running initialization again never
        // subscribes htDxNpvlyjymh twice.
        this.tp.Map.PositionSelected -= new EventHandler<(Melmevo.Geodetics.Geodetic, Dictionary<Guid, (int, Melmevo.Geodetics.Geodetic, double)>)>(this.htDxNpvlyjymh);
        this.tp.Map.PositionSelected += new EventHandler<(Melmevo.Geodetics.Geodetic, Dictionary<Guid, (int, Melmevo.Geodetics.Geodetic, double)>)>(this.htDxNpvlyjymh);
        // A pending refresh request wins; otherwise a redraw with zoom-and-centre fits the view to
        // the lap.
        if (this.refreshMapOnLoaded)
        {
          await this.RefreshMapAsync();
        }
        else
        {
          await this.RedrawMapAsync(true);
        }
      }
      catch (Exception ex)
      {
        Melmevo.Utilities.RLLogger.GetLogger().LogException(ex, false);
      }
    }

    public async void Receive(SplitEditCommandMessage message)
    {
      htDxNuxtdcjyj splitContext = new htDxNuxtdcjyj();
      splitContext.wi = this;
      try
      {
        splitContext.referenceLapModel = this.tn.GetReferenceLapModelAndViewModel().Item1;
        // With no reference lap, nothing is changed and the redraw at the end is skipped too.
        if (splitContext.referenceLapModel == null)
          return;
        IServiceHelper.GetService<ISessionsModel>();
        switch (message.Value)
        {
          case SplitEditCommandMessage.SplitEditCommandType.BeginEdit:
            this.tp.IsEditingSectors = true;
            this.UpdateSectors();
            break;
          case SplitEditCommandMessage.SplitEditCommandType.AddSplit:
            // A split is added only when htDxNpvlyjyml returns a view model, and it is placed at
            // that view model's Cursor.
            IMapDataViewModel splitViewModel = this.htDxNpvlyjyml(true, false);
            if (splitViewModel != null)
            {
              this.tp.EditedSectorSplits.Add(new MapDataPoint(splitViewModel.Cursor));
              break;
            }
            break;
          case SplitEditCommandMessage.SplitEditCommandType.RemoveSplit:
            // Removing from an empty list is a no-op; otherwise the most recently added split is
            // removed, whatever its position on the lap.
            if (this.tp.EditedSectorSplits.Count > 0)
            {
              this.tp.EditedSectorSplits.RemoveAt(this.tp.EditedSectorSplits.Count - 1);
              break;
            }
            break;
          case SplitEditCommandMessage.SplitEditCommandType.ClearSplits:
            this.tp.EditedSectorSplits = new List<MapDataPoint>();
            break;
          case SplitEditCommandMessage.SplitEditCommandType.Save:
            IServiceHelper.GetService<IFileService>().ExportSplits();
            break;
          case SplitEditCommandMessage.SplitEditCommandType.Load:
            // A null parameter starts an import, and its completion comes back later as a Load
            // message carrying LoadCompleteEventArgs. That second pass drops the in-progress edits
            // and forwards the loaded split points as they are.
            if (message.Parameter == null)
            {
              IServiceHelper.GetService<IFileService>().ImportSplits();
              break;
            }
            if (message.Parameter is Melmevo.FileRoutines.SplitFile.LoadCompleteEventArgs parameter)
            {
              this.tp.EditedSectorSplits = new List<MapDataPoint>();
              this.tp.IsEditingSectors = false;
              IServiceHelper.Send<SplitPointListMessage>(SplitPointListMessage.Create(parameter.SplitPoints));
              break;
            }
            break;
          case SplitEditCommandMessage.SplitEditCommandType.Clear:
            // The mode is read before Confirm runs, because Confirm sets it to UserDefined.
            // Confirming an empty list sends only the start-finish points. If the earlier mode was
            // not UserDefined, it is then sent on in a SectorGenerationModeMessage.
            SectorGenerationMode sectorGenerationMode = this.tm.SectorGenerationMode;
            this.tp.EditedSectorSplits = new List<MapDataPoint>();
            this.Receive(SplitEditCommandMessage.Create(SplitEditCommandMessage.SplitEditCommandType.Confirm, new double?(), (object) null));
            if (sectorGenerationMode != SectorGenerationMode.UserDefined)
            {
              IServiceHelper.Send<SectorGenerationModeMessage>(SectorGenerationModeMessage.Create(sectorGenerationMode));
              break;
            }
            break;
          case SplitEditCommandMessage.SplitEditCommandType.Cancel:
            this.tp.EditedSectorSplits = new List<MapDataPoint>();
            this.tp.IsEditingSectors = false;
            break;
          case SplitEditCommandMessage.SplitEditCommandType.Confirm:
            this.tp.IsEditingSectors = false;
            // Splits are ordered by Cursor and numbered from 1 on fresh copies. For example,
            // cursors 300, 120 and 450 become sectors 1 (120), 2 (300) and 3 (450).
            List<MapDataPoint> list = this.tp.EditedSectorSplits.OrderBy<MapDataPoint, double>((Func<MapDataPoint, double>) (p => p.Cursor)).ToList<MapDataPoint>();
            for (int index = 0; index < list.Count; ++index)
              list[index] = new MapDataPoint(list[index])
              {
                SectorNumber = (index + 1)
              };
            this.tp.EditedSectorSplits = list.ToList<MapDataPoint>();
            List<SplitPoint> p1 = this.tp.EditedSectorSplits.Select<MapDataPoint, SplitPoint>(new Func<MapDataPoint, SplitPoint>(splitContext.htDxNpvlyjypl)).ToList<SplitPoint>();
            // The start-finish points are appended after the numbered splits, so the list that is
            // sent holds both.
            p1.AddRange(this.tp.StartFinish.Select<MapDataPoint, SplitPoint>((Func<MapDataPoint, SplitPoint>) (p => MapDataPoint.ConvertToSplitPoint(p))));
            this.tm.SectorGenerationMode = SectorGenerationMode.UserDefined;
            IServiceHelper.Send<SplitPointListMessage>(SplitPointListMessage.Create(p1.OfType<SplitPoint>().ToList<SplitPoint>()));
            break;
        }
        bool isSplitChange = message.Value == SplitEditCommandMessage.SplitEditCommandType.AddSplit || message.Value == SplitEditCommandMessage.SplitEditCommandType.RemoveSplit;
        // Adding or removing a single split redraws without zoom-and-centre, so the user's current
        // view stays put while editing; every other action refits the view.
        await this.RedrawMapAsync(!isSplitChange);
        this.htDxNpvlyjynp();
        this.tp.UpdateMapContextInfo();
      }
      catch (Exception ex)
      {
        Melmevo.Utilities.RLLogger.GetLogger().LogException(ex, false);
      }
    }

    private async void UpdateMapMarkers()
    {
      try
      {
        // No marker update is started while VideoPlaybackSyncedCursorValue has a value.
        if (this.VideoPlaybackSyncedCursorValue.HasValue)
          return;
        Task redrawTask = await Task.Factory.StartNew(new Func<Task>(this.htDxNpvlyjynv));
        await redrawTask;
      }
      catch (Exception ex)
      {
        Melmevo.Utilities.RLLogger.GetLogger().LogException(ex, false);
      }
    }

    private async Task RedrawMapAsync(bool zoomAndCentre)
    {
      htDxNuxtdcjyl redrawContext = new htDxNuxtdcjyl();
      redrawContext.wj = this;
      redrawContext.zoomAndCentre = zoomAndCentre;
      if (!this.mapLoaded)
      {
        this.tp.UpdateMapVisibility();
        return;
      }
      // The reference lap view model is resolved before the dispatcher call, and the closure then
      // does the drawing on the UI thread.
      redrawContext.referenceLapViewModel = this.htDxNpvlyjyml(false, true);
      await Application.Current.Dispatcher.InvokeAsync(new Action(redrawContext.htDxNpvlyjypn));
    }

    private sealed partial class NoteLabelDragState
    {
      internal void EndDrag(bool commit)
      {
        // Dragging and the cursor override are reset before d.OnCommit runs. Mouse capture is
        // released last: this raises LostMouseCapture, and because armed and dragging are already
        // false by then, OnLostMouseCapture returns without ending the drag a second time.
        if (this.d.GetDragging())
        {
          this.d.SetDragging(false);
          Mouse.OverrideCursor = (Cursor) null;
          if (commit)
            this.d.OnCommit();
        }
        this.armed = false;
        if (this.mapControl != null && this.onKeyDown != null)
          this.mapControl.PreviewKeyDown -= this.onKeyDown;
        this.onKeyDown = null;
        this.mapControl = null;
        if (this.d.Element.IsMouseCaptured)
          this.d.Element.ReleaseMouseCapture();
      }

      internal void BeginDrag()
      {
        if (this.d.GetDragging())
          return;
        this.d.SetDragging(true);
        Mouse.OverrideCursor = Cursors.SizeAll;
      }

      internal void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
        // A second press while armed or dragging is ignored, so one gesture never stacks key
        // handlers.
        if (this.armed || this.d.GetDragging())
          return;
        this.mapControl = MapService.htDxNpvlyjynm(this.d.Canvas);
        // Without a map control found for the canvas, the press is left unhandled and nothing is
        // armed.
        if (this.mapControl == null)
          return;
        this.grabPoint = e.GetPosition((IInputElement) this.d.Canvas);
        // The grab offset keeps the label's position relative to the pointer. A label at X 100
        // grabbed at X 130 gives -30, so when the pointer reaches 200 the label moves to 170.
        this.grabOffsetX = this.d.GetOffsetX() - this.grabPoint.X;
        this.grabOffsetY = this.d.GetOffsetY() - this.grabPoint.Y;
        this.armed = true;
        this.d.Element.CaptureMouse();
        // The handler is cached in wy, so the same delegate instance is added here and removed in
        // EndDrag.
        this.onKeyDown = this.wy ?? (this.wy = new KeyEventHandler(this.OnPreviewKeyDown));
        this.mapControl.PreviewKeyDown += this.onKeyDown;
        MapService.htDxNpvlyjynn(this.mapControl);
        e.Handled = true;
      }

      internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
      {
        if (e.Key != Key.Escape)
          return;
        e.Handled = true;
        this.EndDrag(false);
      }

      internal void OnMouseMove(object sender, MouseEventArgs e)
      {
        if (!this.armed)
          return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
          this.EndDrag(this.d.GetDragging());
          return;
        }
        if (!this.d.GetDragging())
        {
          Point current = e.GetPosition((IInputElement) this.d.Canvas);
          // A drag starts only when movement reaches the threshold on at least one axis; smaller
          // jitter keeps the press counted as a click.
          if (Math.Abs(current.X - this.grabPoint.X) < this.dragThresholdX && Math.Abs(current.Y - this.grabPoint.Y) < this.dragThresholdY)
            return;
          this.BeginDrag();
        }
        if (this.mapControl == null)
          return;
        Point position = e.GetPosition((IInputElement) this.mapControl);
        // The pointer is clamped to the map control's bounds before it is translated to canvas
        // coordinates, so a label cannot be dragged outside the visible map.
        position.X = Math.Clamp(position.X, 0.0, this.mapControl.ActualWidth);
        position.Y = Math.Clamp(position.Y, 0.0, this.mapControl.ActualHeight);
        Point canvasPoint = this.mapControl.TranslatePoint(position, (UIElement) this.d.Canvas);
        this.d.SetOffset(canvasPoint.X + this.grabOffsetX, canvasPoint.Y + this.grabOffsetY);
      }

      internal void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
        if (!this.armed)
          return;
        e.Handled = true;
        bool wasDragging = this.d.GetDragging();
        this.EndDrag(wasDragging);
        // A press and release with no drag counts as a click and calls d.OnActivate instead of
        // committing.
        if (!wasDragging)
          this.d.OnActivate();
      }

      internal void OnLostMouseCapture(object sender, MouseEventArgs e)
      {
        // Losing capture mid-gesture, for example to another window, ends it and commits only if a
        // drag was in progress.
        if (!this.armed && !this.d.GetDragging())
          return;
        this.EndDrag(this.d.GetDragging());
      }
    }

    private sealed class CornerNoteFilter
    {
      public string cornerName;

      internal bool Matches(CircuitNote n)
      {
        return string.Equals(n.Id, this.cornerName, StringComparison.Ordinal);
      }
    }

    private sealed class SessionKeyFilter
    {
      public ISessionViewModel selectedSessionVm;

      internal bool Matches(ISessionModel s)
      {
        return string.Equals(s.Key, this.selectedSessionVm.Key);
      }
    }

    private sealed class CornerNoteMatcher
    {
      public string cornerName;

      internal bool Matches(CircuitNote n)
      {
        return string.Equals(n.Id, this.cornerName, StringComparison.Ordinal);
      }
    }

    private sealed class SessionKeyMatcher
    {
      public ISessionViewModel selectedSessionVm;

      internal bool Matches(ISessionModel s)
      {
        return string.Equals(s.Key, this.selectedSessionVm.Key);
      }
    }

    private sealed class SelectedSessionContext
    {
      public ISessionViewModel selectedSessionVm;
      public MapService service;

      internal bool Matches(ISessionModel s)
      {
        return string.Equals(s.Key, this.selectedSessionVm.Key);
      }
    }

    private sealed class NoteMarkerRefresh
    {
      public MapService.htDxNuxtdcjyc marker;
      public SelectedSessionContext selection;

      internal object Refresh() => (object) this.selection.service.htDxNpvlyjynh(this.marker);
    }

    private sealed class CornerDistanceMeasure
    {
      public double noteLat;
      public double noteLon;

      internal double DistanceSquared(CornerDefinition c)
      {
        // The measure is the squared distance, in minutes, from the note to the midpoint of the
        // corner's entry and exit. For example, entry latitude 10 and exit 12 give a midpoint of
        // 11, and a note at 11.5 contributes 0.25. Skipping the square root keeps the ordering, so
        // it is enough for ranking corners by closeness.
        double num1 = (c.EntryLatMinutes + c.ExitLatMinutes) / 2.0 - this.noteLat;
        double num2 = (c.EntryLonMinutes + c.ExitLonMinutes) / 2.0 - this.noteLon;
        return num1 * num1 + num2 * num2;
      }
    }

    private sealed class NoteLabelEvents
    {
      public MapService.htDxNuxtdcjyc m;
      public Border label;

      internal void OnLoaded(object a, RoutedEventArgs b)
      {
        MapService.htDxNpvlyjyng(this.m, this.label);
      }

      internal void OnMouseEnter(object a, MouseEventArgs b)
      {
        // Hover changes are ignored during a drag, so the highlight set by SetDragging stays in
        // place.
        if (this.m.IsDragging)
          return;
        this.label.Background = MapService.NoteHoverBrush;
      }

      internal void OnMouseLeave(object a, MouseEventArgs b)
      {
        if (this.m.IsDragging)
          return;
        this.label.Background = MapService.NoteRestBrush;
      }
    }

    private sealed class NoteLabelCallbacks
    {
      public MapService.htDxNuxtdcjyc m;
      public Border label;
      public MapService service;

      internal double GetOffsetX() => this.m.OffsetX;

      internal double GetOffsetY() => this.m.OffsetY;

      internal void SetOffset(double x, double y)
      {
        this.m.OffsetX = x;
        this.m.OffsetY = y;
        // The leader line's end follows the label, so its connection stays attached as the label
        // moves.
        if (this.m.Leader != null)
        {
          this.m.Leader.X2 = x;
          this.m.Leader.Y2 = y;
        }
        MapService.htDxNpvlyjyng(this.m, this.label);
      }

      internal bool GetDragging() => this.m.IsDragging;

      internal void SetDragging(bool dragging)
      {
        this.m.IsDragging = dragging;
        // A label shows the hover brush while it is being dragged or while the mouse is over it,
        // and the rest brush otherwise.
        this.label.Background = dragging || this.label.IsMouseOver ? MapService.NoteHoverBrush : MapService.NoteRestBrush;
      }

      internal void Activate()
      {
        // Activation opens insights at the corner whose id matches this marker's Id.
        IServiceHelper.GetService<IInsightsService>().OpenInsightsAtCorner(this.m.Id);
      }

      internal void Commit()
      {
        this.service.htDxNpvlyjynk(this.m);
      }
    }

    private sealed class NoteMarkerLookup
    {
      public MapService.htDxNuxtdcjyc m;

      /// <summary>
      /// Sessions are matched by Key, and notes by exact ordinal Id, against this marker's
      /// SessionKey and Id.
      /// </summary>
      internal bool MatchesSession(ISessionModel s)
      {
        return string.Equals(s.Key, this.m.SessionKey);
      }

      internal bool MatchesNote(CircuitNote n)
      {
        return string.Equals(n.Id, this.m.Id, StringComparison.Ordinal);
      }
    }
}
