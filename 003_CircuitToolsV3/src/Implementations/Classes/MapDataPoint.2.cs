using Melmevo.DataSource;
using Melmevo.Geodetics;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Represents a data point on the map view.
/// </summary>
public struct MapDataPoint
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MapDataPoint"/> struct.
    /// </summary>
    /// <param name="elapsedTime">Elapsed Time.</param>
    /// <param name="location">Location.</param>
    /// <param name="heading">Heading.</param>
    /// <param name="sectorNumber">Sector Number.</param>
    /// <param name="speed">Speed.</param>
    /// <param name="deltaT">Delta Time.</param>
    public MapDataPoint(double elapsedTime, Geodetic location, double heading, int sectorNumber, double speed, double deltaT)
    {
        SplitPoint = null;
        ElapsedTime = elapsedTime;
        Location = location;
        Heading = heading;
        SectorNumber = sectorNumber;
        Speed = speed;
        DeltaT = deltaT;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MapDataPoint"/> struct.
    /// </summary>
    /// <param name="location">Location.</param>
    /// <param name="heading">Heading.</param>
    public MapDataPoint(Geodetic location, double heading)
        : this(0d, location, heading, 0, 0d, 0d)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MapDataPoint"/> struct.
    /// </summary>
    /// <param name="copy">A <see cref="MapDataPoint"/> structure from which to copy values.</param>
    public MapDataPoint(MapDataPoint copy)
        : this(copy.ElapsedTime, copy.Location, copy.Heading, copy.SectorNumber, copy.Speed, copy.DeltaT)
    {
    }

    /// <summary>
    /// Gets or sets the elapsed time.
    /// </summary>
    public double ElapsedTime { get; set; }

    /// <summary>
    /// Gets or sets the location.
    /// </summary>
    public Geodetic Location { get; set; }

    /// <summary>
    /// Gets or sets the heading.
    /// </summary>
    public double Heading { get; set; }

    /// <summary>
    /// Gets or sets the sector number.
    /// </summary>
    public int SectorNumber { get; set; }

    /// <summary>
    /// Gets or sets the speed.
    /// </summary>
    public double Speed { get; set; }

    /// <summary>
    /// Gets or sets the delta time.
    /// </summary>
    public double DeltaT { get; set; }

    /// <summary>
    /// Gets or sets the split point.
    /// </summary>
    internal SplitPoint? SplitPoint { get; set; }
}
