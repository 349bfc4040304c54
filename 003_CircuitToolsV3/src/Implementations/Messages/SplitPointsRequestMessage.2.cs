using CircuitToolsV3.Implementations.Extensions;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Melmevo.DataSource;
using System.Collections.Generic;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message request containing a list of split points.
    /// </summary>
    public class SplitPointsRequestMessage : RequestMessage<List<SplitPoint>>
    {
        private SplitPointsRequestMessage()
            : base()
        {
        }

        /// <summary>
        /// Creates a new <see cref="SplitPointsRequestMessage"/>.
        /// </summary>
        /// <returns>A message requesting a collection of split points.</returns>
        public static SplitPointsRequestMessage Create()
        {
            return new SplitPointsRequestMessage();
        }
    }
}
