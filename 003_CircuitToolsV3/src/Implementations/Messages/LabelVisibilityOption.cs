using ActiproSoftware.Windows.Controls.Charts;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message carrying an optional graph <see cref="LabelVisibility"/>
    /// </summary>
    public class LabelVisibilityOption
    {
        private LabelVisibilityOption()
        {
        }

        /// <summary>
        /// Gets the graph <see cref="LabelVisibility"/>
        /// </summary>
        public LabelVisibility LabelVisibility
        {
            get;
            private set;
        }

        /// <summary>
        /// Get a value indicating whether the LabelVisibility has been set
        /// </summary>
        public bool IsSet
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a new <see cref="LabelVisibilityOption"/> with the no input.
        /// </summary>
        /// <returns>A message with no <see cref="LabelVisibility"/> set</returns>
        public static LabelVisibilityOption Create()
        {
            return new LabelVisibilityOption();
        }

        /// <summary>
        /// Creates a new <see cref="LabelVisibilityOption"/> with the input value.
        /// </summary>
        /// <param name="labelVisibility">The graph's <see cref="LabelVisibility"/></param>
        /// <returns>A message indicating the <see cref="LabelVisibility"/> has been set</returns>
        public static LabelVisibilityOption Create(LabelVisibility labelVisibility)
        {
            return new LabelVisibilityOption { LabelVisibility = labelVisibility, IsSet = true };
        }
    }
}
