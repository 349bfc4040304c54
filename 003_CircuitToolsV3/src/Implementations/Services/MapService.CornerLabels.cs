// Joined from the left-out MapService.3.cs (UpdateCornerLabels, GetVisibleCircuitNoteIds,
// UpdateCircuitNoteMarkers), adapted to the names of MapService.Core.cs: corner-name labels and
// circuit-note labels on the main map, following the CornerLabelDisplay setting. RedrawMapAsync
// calls it; a change of the setting reaches it through ToggleRequestMessage and RedrawMapAsync.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using Melmevo.Geodetics;
using Melmevo.MapsLibrary.Win.ViewModels;
using Melmevo.Utilities;
using static Melmevo.Utilities.Win.StaticHelpers;

namespace CircuitToolsV3.Implementations.Services;

public partial class MapService
{
    // One tag per corner and per note, since each label carries its own text.
    private readonly MapOverlayData cornerMarkers = new MapOverlayData(7);
    private readonly MapOverlayData circuitNoteMarkers = new MapOverlayData(8);

    /// <summary>
    /// Shows the notes with text of the selected session (or of the drawn one when none is selected)
    /// for WithNotes and All, and the named corners of the current circuit for All; None hides both.
    /// A corner whose name is the Id of a shown note gives way to the note.
    /// </summary>
    private void UpdateCornerLabelsAndNotes(ISessionModel sessionModel)
    {
        foreach (var tag in cornerMarkers.Tags.Values.Concat(circuitNoteMarkers.Tags.Values))
        {
            _mapViewModel.Map.UpdateMarkerOverlay(tag, null);
        }
        var display = _generalSettingsModel.CornerLabelDisplay;
        if (display == CornerLabelDisplay.None)
        {
            return;
        }
        var selectedKey = _sessionsViewModel.SessionViewModels.FirstOrDefault(x => x.IsSelected)?.Key;
        sessionModel = _sessionsModel.SessionModels.FirstOrDefault(x => x.Key == selectedKey) ?? sessionModel;
        var notes = (sessionModel.CircuitNotes ?? []).Where(n => !string.IsNullOrEmpty(n.Text) && !string.IsNullOrEmpty(n.Id)).ToList();
        // A note sits at its saved label position when it has one, otherwise at its end point.
        foreach (var note in notes)
        {
            ShowMapLabel(circuitNoteMarkers, sessionModel.Key + "::note::" + note.Id, note.Id, note.Text, note.LabelLat ?? note.EndpointLat, note.LabelLon ?? note.EndpointLon);
        }
        if (display != CornerLabelDisplay.All)
        {
            return;
        }
        var corners = _sessionsModel.CurrentCircuit?.Corners ?? [];
        for (var i = 0; i < corners.Count; i++)
        {
            var corner = corners[i];
            if (!string.IsNullOrWhiteSpace(corner.Name) && !notes.Any(n => n.Id == corner.Name))
            {
                // The anchor is the midpoint of entry and exit.
                ShowMapLabel(cornerMarkers, $"Corner_{i}", corner.Name, corner.Name, (corner.EntryLatMinutes + corner.ExitLatMinutes) / 2, (corner.EntryLonMinutes + corner.ExitLonMinutes) / 2);
            }
        }
    }

    /// <summary>
    /// Registers a text label under the key and places it at the position given in minutes, as lap samples are.
    /// The label is tinted by the Insights severity of its corner (a corner's name, a note's Id), as the left-out
    /// MapService.3.cs/.5.cs showed it, and a click opens Insights at that corner (MapService.5.cs/.6.cs).
    /// </summary>
    private void ShowMapLabel(MapOverlayData data, string key, string cornerName, string text, double latitudeMinutes, double longitudeMinutes)
    {
        var severity = IServiceHelper.GetService<IInsightsService>().GetCornerSeverities().GetValueOrDefault(cornerName, CornerInsightSeverity.None);
        var tint = severity switch { CornerInsightSeverity.Red => Brushes.LightCoral, CornerInsightSeverity.Amber => Brushes.Orange, _ => Brushes.White };
        RegisterTraceRenderers(key, data, () =>
        {
            var label = new TextBlock { Text = text, Background = tint, Padding = new Thickness(3, 1, 3, 1) };
            label.MouseLeftButtonUp += (_, _) => IServiceHelper.GetService<IInsightsService>().OpenInsightsAtCorner(cornerName);
            return label;
        });
        var location = new Geodetic((latitudeMinutes * LatitudeArcMinuteInDegrees).ToRadians(), (longitudeMinutes * LongitudeArcMinuteInDegrees).ToRadians(), 0);
        _mapViewModel.Map.UpdateMarkerOverlay(data.Tags[key], new MarkerOverlayPosition(location, 0));
    }
}
