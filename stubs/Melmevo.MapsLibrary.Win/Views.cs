// Plain stand-in written for this project: the map view. It shows no map; when it loads with a
// map view-model as its data context it tells that view-model so.
using System.Windows;
using System.Windows.Controls;
using Melmevo.MapsLibrary.Win.ViewModels;

namespace Melmevo.MapsLibrary.Win.Views;

public class MapView : UserControl
{
    public MapView()
    {
        Loaded += (_, _) => (DataContext as MapViewModel)?.RaiseLoaded();
    }
}
