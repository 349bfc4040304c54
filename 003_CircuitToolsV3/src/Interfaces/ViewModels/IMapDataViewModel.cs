/*
 * Describes one line drawn on the map: a keyed list of MapDataPoint values, a cursor point, a
 * colour and a reference-lap flag.
 */
using CircuitToolsV3.Implementations.Classes;
using System.Collections.Generic;
using System.Windows.Media;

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
