using System;

namespace CircuitToolsV3.Implementations.Classes
{
    #region Segment
    /// <summary>
    /// Represents a 2D track segment with waypoint information and motion data.
    /// </summary>
    public class Segment2D
    {
        #region Properties

        /// <summary>
        /// Gets or sets the distance to the next waypoint.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Gets or sets the speed.
        /// </summary>
        public double Speed { get; set; }

        /// <summary>
        /// Gets the time measurement.
        /// </summary>
        public double Time { get; init; }

        /// <summary>
        /// Gets the latitude of the segment.
        /// </summary>
        public double Latitude { get; init; }

        /// <summary>
        /// Gets the longitude of the segment.
        /// </summary>
        public double Longitude { get; init; }

        /// <summary>
        /// Gets the index position of the segment in its lap sequence.
        /// </summary>
        public int Index { init; get; }

        /// <summary>
        /// Gets the sector number for this segment position.
        /// </summary>
        public double SectorNumber { get; init; }
        #endregion
    }
    #endregion
}
