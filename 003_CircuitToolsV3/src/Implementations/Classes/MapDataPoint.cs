/*
 * Defines a mutable value type for one point on the map trace: time, position, heading, sector,
 * speed and DeltaT, plus an optional split point.
 */
using Melmevo.DataSource;
using Melmevo.DataTypes.Win;
using Melmevo.Geodetics;

namespace CircuitToolsV3.Implementations.Classes;

public struct MapDataPoint
{
    public MapDataPoint(double elapsedTime, Geodetic location, double heading, int sectorNumber, double speed, double deltaT)
    {
        SplitPoint = null;
        this.ElapsedTime = elapsedTime;
        this.Location = location;
        this.Heading = heading;
        this.SectorNumber = sectorNumber;
        this.Speed = speed;
        this.DeltaT = deltaT;
    }

    /// <summary>
    /// Points built from position and heading alone have zero time, sector, speed and DeltaT.
    /// </summary>
    public MapDataPoint(Geodetic location, double heading) : this(0, location, heading, 0, 0.0, 0.0)
    { }

    /// <summary>
    /// The copy goes through the main constructor, which sets SplitPoint to null, so a split point
    /// is never carried over to the copy.
    /// </summary>
    public MapDataPoint(MapDataPoint copy): this(copy.ElapsedTime, copy.Location, copy.Heading, copy.SectorNumber, copy.Speed, copy.DeltaT)
    { }

    /// <summary>
    /// Readonly getters let these properties be read on readonly instances without the compiler
    /// making defensive copies.
    /// </summary>
    public double ElapsedTime { readonly get; set; }
    public Geodetic Location { readonly get; set; }
    public double Heading { readonly get; set; }
    public int SectorNumber { readonly get; set; }
    public double Speed { readonly get; set; }
    public double DeltaT { readonly get; set; }
    internal SplitPoint? SplitPoint { readonly get; set; }
}
