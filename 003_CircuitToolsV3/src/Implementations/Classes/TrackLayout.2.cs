using Melmevo.Geodetics;

namespace CircuitToolsV3.Implementations.Classes
{
    /// <summary>
    /// Class for storing a track's geometry and x,y vectors
    /// </summary>
    internal class TrackLayout
    {
        /// <summary>
        /// Gets the track size limitations in both the horizontal and vertical directions [meters]
        /// </summary>
        public System.Windows.Point TrackSizeMetres { get; }

        /// <summary>
        /// Gets the start position in Lat/Lon
        /// </summary>
        public System.Windows.Point StartPosition { get; }

        /// <summary>
        /// Gets the finish position in Lat/Lon
        /// </summary>
        public System.Windows.Point FinishPosition { get; }

        /// <summary>
        /// Gets the x any y track position vectors
        /// </summary>
        public System.Windows.Point[] TrackPosition { get; }

        /// <summary>
        /// Gets the array of points for position vectors in Lat/Lon
        /// </summary>
        public System.Windows.Point[] WorldPosition { get; }

        private TrackLayout(System.Windows.Point trackSizeMetres, System.Windows.Point startPosition, System.Windows.Point[] trackPosition, System.Windows.Point[] worldPosition)
        {
            TrackSizeMetres = trackSizeMetres;
            StartPosition = startPosition;
            TrackPosition = trackPosition;
            WorldPosition = worldPosition;
        }

        public TrackLayout(System.Windows.Point trackSizeMetres, System.Windows.Point startPosition, System.Windows.Point finishPosition, System.Windows.Point[] trackPosition, System.Windows.Point[] worldPosition) : this(trackSizeMetres, startPosition, trackPosition, worldPosition)
        {
            FinishPosition = finishPosition;
        }
    }
}
