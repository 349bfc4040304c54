// Plain stand-in written for this project: the map view-model. It keeps the overlays (markers and
// routes) the program registers and updates, the context menu and the view options, and moves the
// model's position when asked to centre; it draws nothing itself.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using Melmevo.Geodetics;
using Melmevo.MapsLibrary.Model;

namespace Melmevo.MapsLibrary.Win.ViewModels;

/// <summary>Where a marker stands and which way it points (degrees).</summary>
public class MarkerOverlayPosition
{
    public MarkerOverlayPosition(Geodetic location, double heading)
    {
        Location = location;
        Heading = heading;
    }

    public Geodetic Location { get; }

    public double Heading { get; }
}

/// <summary>One entry of the map's context menu; a null entry in the menu is a separator.</summary>
public class ContextMenuItemViewModel
{
    public ContextMenuItemViewModel(string header, ICommand command)
    {
        Header = header;
        Command = command;
    }

    public string Header { get; }

    public ICommand Command { get; }
}

public class MapModeSelectionViewModel
{
}

public class RoutingModeSelectionViewModel
{
}

public class SearchBoxViewModel
{
}

public class MapViewModel : INotifyPropertyChanged
{
    private readonly Dictionary<Guid, (Func<object> CreateShape, int LayerIndex)> markerLayers = new();
    private readonly Dictionary<Guid, (string StyleResourceKey, int LayerIndex)> routeLayers = new();
    private readonly Dictionary<Guid, List<(MarkerOverlayPosition Position, Color? Color)>> markers = new();
    private readonly Dictionary<Guid, (List<Geodetic> Points, Color? Color)> routes = new();
    private ObservableCollection<ContextMenuItemViewModel> contextMenu = new();

    public MapViewModel(IMapModel mapModel)
    {
        MapModel = mapModel;
        ZoomAndCenterMarkersCommand = new CentreOnMarkersCommand(this);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Raised when the map view showing this view-model has loaded.</summary>
    public event EventHandler Loaded;

// Picking a position needs a drawn map, which the stand-in has not, so this is never raised.
#pragma warning disable CS0067
    public event EventHandler<(Geodetic position, Dictionary<Guid, (int index, Geodetic position, double distance)> positions)> PositionSelected;
#pragma warning restore CS0067

    public IMapModel MapModel { get; }

    /// <summary>Centres the map on every marker; it can run when there is at least one marker.</summary>
    public ICommand ZoomAndCenterMarkersCommand { get; }

    public ObservableCollection<ContextMenuItemViewModel> ContextMenu
    {
        get => contextMenu;
        set { contextMenu = value; OnPropertyChanged(); }
    }

    public bool ShowAddWaypointButton { get; set; }

    public bool ShowZoomAndCentreMarkers { get; set; }

    public bool ShowRoutingModeSelection { get; set; }

    public bool ShowMapModeSelection { get; set; }

    public bool ShowSearchBox { get; set; }

    public bool CanEditWaypoints { get; set; }

    public bool EnableBoxZoom { get; set; }

    /// <summary>Mouse buttons that drag the map.</summary>
    public IList<MouseButton> DragButton { get; set; } = new List<MouseButton> { MouseButton.Left };

    public void RegisterMarkerOverlay(Guid tag, Func<object> createShape, int layerIndex) => markerLayers[tag] = (createShape, layerIndex);

    public void RegisterRouteStyle(Guid tag, string styleResourceKey, int layerIndex) => routeLayers[tag] = (styleResourceKey, layerIndex);

    /// <summary>Shows one marker for the tag, or removes the tag's markers when position is null.</summary>
    public void UpdateMarkerOverlay(Guid tag, MarkerOverlayPosition position, Color? color = null)
    {
        if (position == null)
            markers.Remove(tag);
        else
            markers[tag] = new List<(MarkerOverlayPosition, Color?)> { (position, color) };
    }

    public void UpdateMarkersOverlay(Guid tag, IEnumerable<MarkerOverlayPosition> positions)
        => markers[tag] = positions.Where(p => p != null).Select(p => (p, (Color?)null)).ToList();

    /// <summary>Replaces the tag's route; an empty route removes it.</summary>
    public void UpdateRouteOverlay(Guid tag, IEnumerable<Geodetic> points, Color? color = null)
    {
        var list = points?.ToList() ?? new List<Geodetic>();
        if (list.Count == 0)
            routes.Remove(tag);
        else
            routes[tag] = (list, color);
    }

    /// <summary>Removes every marker and route; registrations stay.</summary>
    public void ResetMap()
    {
        markers.Clear();
        routes.Clear();
    }

    public void SetMapPosition(Geodetic position) => MapModel.CurrentLocation = position;

    /// <summary>Centres the model on the middle of the points' bounding box.</summary>
    public void ZoomAndCenter(IEnumerable<Geodetic> points, int padding)
    {
        var list = points?.ToList();
        if (list == null || list.Count == 0)
            return;

        double latitude = (list.Min(p => p.Latitude) + list.Max(p => p.Latitude)) / 2;
        double longitude = (list.Min(p => p.Longitude) + list.Max(p => p.Longitude)) / 2;
        MapModel.CurrentLocation = new Geodetic(latitude, longitude, 0);
    }

    internal void RaiseLoaded() => Loaded?.Invoke(this, EventArgs.Empty);

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private sealed class CentreOnMarkersCommand(MapViewModel owner) : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => owner.markers.Values.Any(m => m.Count > 0);

        public void Execute(object parameter)
            => owner.ZoomAndCenter(owner.markers.Values.SelectMany(m => m).Select(m => m.Position.Location), 0);
    }
}
