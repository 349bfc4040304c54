/*
 * Declares one map trace: a key, its list of map data points, a cursor point, a colour and a
 * reference lap flag.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMapDataViewModel
    {
        string Key { get; set; }
        List<MapDataPoint> DataPoints { get; set; }
        MapDataPoint Cursor { get; set; }
        Color Color { get; set; }
        bool IsReferenceLap { get; set; }
    }
}
