/*
 * Carries a list of split points as Value; receivers get the list reference the sender passed, and
 * only Create builds instances.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Messages;

public class SplitPointListMessage : ValueChangedMessage<List<SplitPoint>>
{
    private SplitPointListMessage(List<SplitPoint> splitPoints) : base(splitPoints)
    {
    }

    public static SplitPointListMessage Create(List<SplitPoint> splitPoints)
    {
        return new(splitPoints);
    }
}
