/*
 * Describes a circuit's geometry: its size in metres, start and finish positions, and arrays of
 * track and world positions. All members are get-only, so a layout is fixed once built, though the
 * arrays are stored by reference and not copied.
 */
namespace CircuitToolsV3.Implementations.Classes
{
    internal class TrackLayout
    {
        public System.Windows.Point TrackSizeMetres { get; }
        public System.Windows.Point StartPosition { get; }
        public System.Windows.Point FinishPosition { get; }
        public System.Windows.Point[] TrackPosition { get; }
        public System.Windows.Point[] WorldPosition { get; }

        private TrackLayout(System.Windows.Point trackSizeMetres, System.Windows.Point startPosition, System.Windows.Point[] trackPosition, System.Windows.Point[] worldPosition)
        {
            this.TrackSizeMetres = trackSizeMetres;
            this.StartPosition = startPosition;
            this.TrackPosition = trackPosition;
            this.WorldPosition = worldPosition;
        }

        /// <summary>
        /// Hands the shared values to the private constructor, then sets FinishPosition, which that
        /// constructor leaves at the default Point (0,0).
        /// </summary>
        public TrackLayout(System.Windows.Point trackSizeMetres, System.Windows.Point startPosition, System.Windows.Point finishPosition, System.Windows.Point[] trackPosition, System.Windows.Point[] worldPosition) : this(trackSizeMetres, startPosition, trackPosition, worldPosition)
        {
            this.FinishPosition = finishPosition;
        }
    }
}
