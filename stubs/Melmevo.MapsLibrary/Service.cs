// Plain stand-in written for this project: the map library's services. They are registered by the
// program but offer nothing: the stand-in fetches no map tiles, searches, routes or elevations and
// makes no network calls.
namespace Melmevo.MapsLibrary.Service;

public interface IApplicationService
{
}

public interface INetworkService
{
}

public interface IMapUIService
{
}

public interface ISearchService
{
}

public interface IRouteService
{
}

public interface IElevationService
{
}

public interface IMapService
{
}

public interface IExportService
{
}

public class NetworkService : INetworkService
{
}

public class SearchService : ISearchService
{
}

public class RouteService : IRouteService
{
}

public class ElevationService : IElevationService
{
}

public class MapService : IMapService
{
}

public class ExportService : IExportService
{
}
