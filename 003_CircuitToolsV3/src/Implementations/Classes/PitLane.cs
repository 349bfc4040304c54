using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes
{
    /// <summary>
    /// Class representing a Pit Lane entry and exit as track indices
    /// </summary>
    public class PitLane : ObservableObject
    {
        private int? entryIndexBackingField;
        private int? exitIndexBackingField;

        /// <summary>
        /// Gets or sets the index of the track array at the pit lane entry
        /// </summary>
        public int? EntryIndex
        {
            get => entryIndexBackingField;
            set => SetProperty(ref entryIndexBackingField, value);
        }

        /// <summary>
        /// Gets or sets the index of the track array at the pit lane exit
        /// </summary>
        public int? ExitIndex
        {
            get => exitIndexBackingField;
            set => SetProperty(ref exitIndexBackingField, value);
        }

        private string circuitNameBackingField = string.Empty;

        /// <summary>
        /// Gets or sets the name of the circuit which this pit lane is assigned to.
        /// </summary>
        public string CircuitName
        {
            get => circuitNameBackingField;
            set => SetProperty(ref circuitNameBackingField, value);
        }
    }
}
