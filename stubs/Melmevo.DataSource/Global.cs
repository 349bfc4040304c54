// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The split points and gate width that lap timing uses now (one set for the whole program).
    /// </summary>
    public sealed class Global
    {
        private Global()
        {
        }

        public static Global Instance { get; } = new Global();

        /// <summary>The gates, start/finish first where there is one.</summary>
        public ObservableCollection<SplitPoint> Splits { get; set; } = new ObservableCollection<SplitPoint>();

        /// <summary>Width, in metres, that every gate is given when the gates are calculated.</summary>
        public DistanceMetres GateWidthMetres { get; set; } = 25.0;
    }
}
