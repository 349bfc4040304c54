/*
 * Library list item for one of three channel kinds: an internal maths channel given by key and
 * display name, a wrapped Melmevo channel, or a MathsChannel. Instances come only from the
 * static Create overloads, which pick a private constructor; the overloads that take
 * displayCheckbox also set CheckboxVisibility. The init-only setters mark the item dirty on
 * change, and each constructor clears IsDirty at the end so construction itself does not count.
 * Changes to IsChecked are copied into the maths channel's ShowOnGraph.
 */
using ActiproSoftware.Windows.Data;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
///     Represents a library data model.
/// </summary>
public class LibraryChannelModel : LibraryItemModel
{
    /// <summary>
    /// Builds a zero-valued Maths channel wrapper under the key. The description goes onto the
    /// default MathsChannel object, and IsMathsChannel stays false because the MathsChannel setter
    /// is not used.
    /// </summary>
    private LibraryChannelModel(string channelKey, string channelDisplayName, string channelDescription)
    {
        IsInternalMathsChannel = true;
        InternalMathsChannel = new KeyValuePair<string, string>(channelKey, channelDisplayName);
        Channel = new ChannelWrapper(new MelmevoChannel(channelKey, 0d), ChannelTypes.Maths);
        MathsChannel.Description = channelDescription;
        IsSelectable = true;
        IsDirty = false;
    }

    private LibraryChannelModel(string channelKey, string channelDisplayName, string channelDescription,
        bool displayCheckbox)
        : this(channelKey, channelDisplayName, channelDescription)
    {
        CheckboxVisibility = displayCheckbox ? Visibility.Visible : Visibility.Collapsed;
    }
    
    /// <summary>
    /// Leaves IsSelectable untouched; only the checkbox overload sets it.
    /// </summary>
    private LibraryChannelModel(ChannelWrapper channelWrapper)
    {
        Channel = channelWrapper;
        IsDirty = false;
    }

    private LibraryChannelModel(ChannelWrapper channelWrapper, bool displayCheckbox) : this(channelWrapper)
    {
        CheckboxVisibility = displayCheckbox ? Visibility.Visible : Visibility.Collapsed;
        IsSelectable = true;
    }

    /// <summary>
    /// The MathsChannel init also sets IsMathsChannel.
    /// </summary>
    private LibraryChannelModel(MathsChannel mathsChannel)
    {
        MathsChannel = mathsChannel;
        Name = mathsChannel.CaptionWithoutUnits;
        IsSelectable = true;
        IsMathsChannel = true;
        Channel = new ChannelWrapper(mathsChannel);
        IsDirty = false;
    }

    private LibraryChannelModel(MathsChannel mathsChannel, bool displayCheckbox)
        : this(mathsChannel)
    {
        CheckboxVisibility = displayCheckbox ? Visibility.Visible : Visibility.Collapsed;
        IsSelectable = true;
    }

    /// <summary>
    /// Gets the internal maths key value pair. 
    /// Key is the channel name.
    /// Value is the display name.
    /// </summary>
    public KeyValuePair<string, string>? InternalMathsChannel
    {
        get
            => field;

        private init
        {
            // Marks the item dirty only when SetProperty reports a change.
            if (SetProperty(ref field, value))
                IsDirty = true;
        }
    } = null;

    public bool IsMathsChannel
    {
        get
            => field;

        private init
        {
            if (SetProperty(ref field, value))
                IsDirty = true;
        }
    }

    public bool IsInternalMathsChannel
    {
        get
            => field;

        private init
        {
            if (SetProperty(ref field, value))
                IsDirty = true;
        }
    }

    /// <summary>
    ///     Gets or sets whether this item has been changed.
    /// </summary>
    public bool IsDirty
    {
        // Also true while the held MathsChannel reports dirty, which clearing this flag does not
        // reset.
        get => field || mathsChannelBackingField.IsDirty;
        private set
            => SetProperty(ref field, value);
    }

    /// <summary>
    /// Maths channels use their ChannelName and internal ones their display name. Other channels
    /// use the overridden display name or the raw channel name; for example internal ("k", "Speed")
    /// gives "Speed".
    /// </summary>
    public string ChannelName
            => IsMathsChannel
                ? MathsChannel.ChannelName ?? ""
                : IsInternalMathsChannel
                    ? InternalMathsChannel?.Value ?? string.Empty
                    : Channel.IsChannelNameOverridden ? Channel.DisplayName : Channel.Channel.Name;

    /// <summary>
    ///     Gets or sets the channel wrapper corresponding to melmevo channels.
    /// </summary>
    public ChannelWrapper Channel
    {
        get => channelBackingField;
        private init
        {
            if (SetProperty(ref channelBackingField, value))
                IsDirty = true;
        }
    }        

    /// <summary>
    ///     Gets or sets the maths channel wrapper corresponding to maths channels.
    /// </summary>
    public MathsChannel MathsChannel
    {
        get
            => mathsChannelBackingField;

        private init
        {
            // Forced true whether or not the value differs.
            IsMathsChannel = true;

            if (SetProperty(ref mathsChannelBackingField, value))
                IsDirty = true;
        }
    }

    public Visibility CheckboxVisibility
    {
        get => field;
        set
            => SetProperty(ref field, value);
    }

    /// <summary>
    ///     Creates an instance of the <see cref="LibraryChannelModel" /> class.
    /// </summary>
    public static LibraryChannelModel Create(MathsChannel mathsChannel) => new(mathsChannel);

    /// <summary>
    ///     Creates an instance of the <see cref="LibraryChannelModel" /> class.
    /// </summary>
    public static LibraryChannelModel Create(MathsChannel mathsChannel, bool displayCheckbox)
    {
        return new LibraryChannelModel(mathsChannel, displayCheckbox)
        {
            IsMathsChannel = true
        };
    }    

    /// <summary>
    ///     Creates an instance of the <see cref="LibraryChannelModel" /> class.
    /// </summary>
    public static LibraryChannelModel Create(ChannelWrapper channelWrapper) => new(channelWrapper);

    /// <summary>
    ///     Creates an instance of the <see cref="LibraryChannelModel" /> class.
    /// </summary>
    public static LibraryChannelModel Create(ChannelWrapper channelWrapper, bool displayCheckbox)
        => new(channelWrapper, displayCheckbox);

    public static LibraryChannelModel Create(string channelKey, string channelDisplayName, string channelDescription) =>
        new(channelKey, channelDisplayName, channelDescription);

    public static LibraryChannelModel Create(string channelKey, string channelDisplayName, string channelDescription,
        bool displayCheckbox) =>
        new(channelKey, channelDisplayName, channelDescription, displayCheckbox);

    /// <summary>
    /// Raises PropertyChanged for whatever property name the caller passes.
    /// </summary>
    public void RaiseEvent(string name)
        => OnPropertyChanged(name);

    /// <summary>
    /// Copies IsChecked into MathsChannel.ShowOnGraph, with SuppressShowOnGraphRefresh set around
    /// the write. syncingCheckState stops a change that comes back through this method from
    /// looping. Non-maths items write to the default MathsChannel object.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (syncingCheckState || e.PropertyName != nameof(IsChecked))
            return;

        syncingCheckState = true;
        MathsChannel.SuppressShowOnGraphRefresh = true;
        MathsChannel.ShowOnGraph = IsChecked;
        MathsChannel.SuppressShowOnGraphRefresh = false;
        syncingCheckState = false;
    }

    public override string ToString()
        => $"{ChannelName} {IsChecked}";

    /// <summary>
    /// Defaults ensure Channel and MathsChannel are never null for items built by constructors that
    /// do not set them.
    /// </summary>
    private readonly ChannelWrapper channelBackingField = new(new MelmevoChannel(string.Empty, 0));
    private readonly MathsChannel mathsChannelBackingField = new(string.Empty, string.Empty, string.Empty, ChannelTypes.Undefined);
    private bool syncingCheckState;
}
