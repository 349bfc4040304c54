// Plain stand-in written for this project: the map's settings (providers, modes, zoom, position).
// It keeps what it is given; no tiles, routes, searches or elevations are fetched.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Melmevo.Geodetics;

namespace Melmevo.MapsLibrary.Model;

public enum MapProvider
{
    None,
    Google,
    Bing,
    Azure,
}

public enum MapMode
{
    Off,
    Satellite,
}

public enum TrajectoryMode
{
    None,
    MapMatching,
}

public enum RouteProvider
{
    None,
    Loaded,
}

public enum ElevationProvider
{
    None,
}

public enum SearchProvider
{
    None,
}

public interface IMapModel : INotifyPropertyChanged
{
    MapProvider MapProvider { get; set; }

    MapMode MapMode { get; set; }

    TrajectoryMode TrajectoryMode { get; set; }

    RouteProvider RouteProvider { get; set; }

    ElevationProvider ElevationProvider { get; set; }

    SearchProvider SearchProvider { get; set; }

    bool CanEditMap { get; set; }

    double Zoom { get; set; }

    double MinZoom { get; }

    Geodetic CurrentLocation { get; set; }

    /// <summary>Asks the map to draw itself again.</summary>
    void Refresh();
}

public class MapModel : IMapModel
{
    private MapProvider mapProvider;
    private MapMode mapMode;
    private TrajectoryMode trajectoryMode;
    private RouteProvider routeProvider;
    private ElevationProvider elevationProvider;
    private SearchProvider searchProvider;
    private bool canEditMap;
    private double zoom = 2;
    private Geodetic currentLocation;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Raised by Refresh.</summary>
    public event EventHandler Refreshed;

    /// <summary>Folder for cached map tiles (none are fetched by the stand-in).</summary>
    public string TileAccessCacheLocation { get; set; }

    public MapProvider MapProvider { get => mapProvider; set => Set(ref mapProvider, value); }

    public MapMode MapMode { get => mapMode; set => Set(ref mapMode, value); }

    public TrajectoryMode TrajectoryMode { get => trajectoryMode; set => Set(ref trajectoryMode, value); }

    public RouteProvider RouteProvider { get => routeProvider; set => Set(ref routeProvider, value); }

    public ElevationProvider ElevationProvider { get => elevationProvider; set => Set(ref elevationProvider, value); }

    public SearchProvider SearchProvider { get => searchProvider; set => Set(ref searchProvider, value); }

    public bool CanEditMap { get => canEditMap; set => Set(ref canEditMap, value); }

    /// <summary>Kept between MinZoom and MaxZoom.</summary>
    public double Zoom { get => zoom; set => Set(ref zoom, Math.Clamp(value, MinZoom, MaxZoom)); }

    public double MinZoom => 2;

    private const double MaxZoom = 22;

    public Geodetic CurrentLocation { get => currentLocation; set => Set(ref currentLocation, value); }

    public void Refresh() => Refreshed?.Invoke(this, EventArgs.Empty);

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
