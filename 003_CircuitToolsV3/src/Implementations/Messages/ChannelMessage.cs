/*
 * Two messages carry channel wrappers, one holding a single ChannelWrapper and the other a whole
 * list. Their constructors are private, so instances come only from Create.
 */
using CircuitToolsV3.Implementations.Classes;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class ChannelWrapperMessage : ValueChangedMessage<ChannelWrapper>
{
    #region Public Methods

    private ChannelWrapperMessage(ChannelWrapper value) 
       : base(value)
    {
    }

    public static ChannelWrapperMessage Create(ChannelWrapper channelWrapper)
    {
        return new ChannelWrapperMessage(channelWrapper);
    }

    #endregion
}

public class ChannelWrappersMessage : ValueChangedMessage<List<ChannelWrapper>>
{
    #region Public Methods

    private ChannelWrappersMessage(List<ChannelWrapper> value) 
       : base(value)
    {
    }

    /// <summary>
    /// The list goes to the base as given, not copied, so sender and recipients share the same List
    /// instance and later changes to it are visible to both.
    /// </summary>
    public static ChannelWrappersMessage Create(List<ChannelWrapper> channelWrappers)
    {
        return new ChannelWrappersMessage(channelWrappers);
    }
    #endregion
}
