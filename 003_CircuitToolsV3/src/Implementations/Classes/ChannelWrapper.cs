/*
 * Wraps a logged channel for a checkable list, exposing a display name and a channel category with
 * change notification. The first constructor derives both from the channel: it substitutes a
 * transformed name where one exists and classifies the channel. The second constructor takes the
 * category as given and leaves the stored name unset.
 */
using System.Diagnostics;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Classes;

[DebuggerDisplay("{Channel.Name}, {IsChecked}")]
public class ChannelWrapper : ObservableObject, IChannelWrapper
{
    private bool _isChannelNameOverridden;
    private bool _ischecked;
    private readonly MathsChannel _mathsChannel;
    private readonly MelmevoChannel _channel = new MelmevoChannel(string.Empty, 0d);
    private readonly Enums.ChannelTypes _channelType = Enums.ChannelTypes.Undefined;
    private string _displayNameBackingValue = string.Empty;

    public int GraphIndex { get; set; } = -1;

    public ChannelWrapper(MelmevoChannel melmevoChannel)
    {
        Channel = melmevoChannel;
        var isNameInSubstitutesList = melmevoChannel.Name;
        // A non-empty result means the name has a substitute; the flag records that the shown name
        // differs from Channel.Name.
        var substituteName = isNameInSubstitutesList.GetNameForTransformChannelName();

        if (!string.IsNullOrEmpty(substituteName))
        {
            DisplayName = substituteName;
            IsChannelNameOverridden = true;
        }
        else
        {
            DisplayName = isNameInSubstitutesList;
        }

        // Checks run in order and return on the first match, so a standard channel that is also
        // calculated is still Standard, and anything neither standard nor calculated becomes Can.
        if (melmevoChannel.StandardChannel != VBoxChannel.Unknown)
        {
            ChannelType = Enums.ChannelTypes.Standard;
            return;
        }

        if (melmevoChannel.IsCalculatedChannel())
        {
            ChannelType = Enums.ChannelTypes.Calculated;
            return;
        }

        ChannelType = Enums.ChannelTypes.Can;
    }

    public ChannelWrapper(MathsChannel mathsChannel)
    {
        // A maths channel has no data channel of its own; DisplayName reads the maths channel's name.
        MathsChannel = mathsChannel;
        ChannelType = Enums.ChannelTypes.Maths;
    }

    public ChannelWrapper(MelmevoChannel melmevoChannel, Enums.ChannelTypes channelType)
    {
        Channel = melmevoChannel;
        // No name substitution here, so DisplayName stays empty unless channelType is Maths, which
        // shows the channel's own name.
        ChannelType = channelType;
    }

    public bool IsChecked
    {
        get => _ischecked;
        set => SetProperty(ref _ischecked, value);
    }

    public MelmevoChannel Channel
    {
        get => _channel;
        init => SetProperty(ref _channel, value);
    }

    public MathsChannel MathsChannel
    {
        get => _mathsChannel;

        private init => SetProperty(ref _mathsChannel, value);
    }

    public Enums.ChannelTypes ChannelType
    {
        get => _channelType;

        private init => SetProperty(ref _channelType, value);
    }

    public string DisplayName
    {
        // Maths channels take their name from MathsChannel, or the channel's name when it is
        // null; other types return the stored name.
        get => ChannelType != Enums.ChannelTypes.Maths ? _displayNameBackingValue : MathsChannel?.ChannelName ?? Channel.Name;
        private set => SetProperty(ref _displayNameBackingValue, value);
    }

    public bool IsChannelNameOverridden
    {
        get => _isChannelNameOverridden;
        set => SetProperty(ref _isChannelNameOverridden, value);
    }
}
