using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a value changed message containing a collection of split points.
    /// </summary>
    public class SplitPointsChangedMessage : ValueChangedMessage<List<SplitPoint>>
    {
        private SplitPointsChangedMessage(List<SplitPoint> splitPoints)
            : base(splitPoints)
        {
        }

        /// <summary>
        /// Creates a new <see cref="SplitPointsChangedMessage"/> with the input list.
        /// </summary>
        /// <param name="splitPoints">A list of the <see cref="SplitPoint"/>s.</param>
        /// <returns>A new <see cref="SplitPointsChangedMessage"/> instance.</returns>
        public static SplitPointsChangedMessage Create(List<SplitPoint> splitPoints)
        {
            return new SplitPointsChangedMessage(splitPoints);
        }
    }
}
