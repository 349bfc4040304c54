// Plain stand-in written for this project: the WPF implementations of the map library's
// application and map-UI services; like the services they stand for, they offer nothing.
using Melmevo.MapsLibrary.Service;

namespace Melmevo.MapsLibrary.Win.Service;

public class SimpleWpfApplicationService : IApplicationService
{
}

public class GMapNETMapUIService : IMapUIService
{
}
