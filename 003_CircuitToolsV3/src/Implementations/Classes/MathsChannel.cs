/*
 * Describes one channel in the channel library, either a user formula or another channel type, as
 * an observable object that the expression builder and channel organiser bind to. Only members
 * marked JsonProperty are saved, so Id, IsDirty, IsPrivate, ShowOnGraph and the group id and sort
 * orders are not persisted. Edits to name, type, units, expression, description, integration or
 * accumulation set IsDirty, and nothing in this class clears it. Toggling ShowOnGraph sends a
 * chart refresh message unless SuppressShowOnGraphRefresh is set. Clone copies every property
 * except Id, IsDirty and that suppress flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.WPF.Controls;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace CircuitToolsV3.Implementations.Classes;

[DebuggerDisplay("{DebugString}")]
[JsonObject(MemberSerialization.OptIn)]
public partial class MathsChannel : ObservableObject, IExpressionBuilderChannelItem, IChannelOrganiserItem, ICloneable
{
    [JsonConstructor]
    public MathsChannel()
    {
        IsPrivate = false;
    }

    /// <summary>
    /// Builds a channel from its name, units, expression and type, as a new user channel or a
    /// clone; the values are stored without marking the channel dirty.
    /// </summary>
    public MathsChannel(string channelName, string units, string expression, ChannelTypes channelType) : this()
    {
        channelNameBackingField = channelName;
        unitsBackingField = units;
        expressionBackingField = expression;
        channelTypeBackingField = channelType;
    }

    /// <summary>
    /// Holds the clock ticks at creation as 16 hex digits; for example, 255 ticks would give
    /// 00000000000000FF. Every instance takes its own reading when it is built, and so does every
    /// clone.
    /// </summary>
    internal string Id = DateTime.Now.Ticks.ToString("X16");

    /// <summary>
    /// Private Channels are Channels that are not visible to end User!
    /// </summary>
    public bool IsPrivate { get; private set; }

    /// <summary>
    /// Set by the setters of the persisted edit properties whenever their value changes.
    /// </summary>
    public bool IsDirty { get; set; }

    bool showOnGraphBackingField;

    public bool ShowOnGraph
    {
        get => showOnGraphBackingField;
        set
        {
            if (SetProperty(ref showOnGraphBackingField, value))
            {
                // When SuppressShowOnGraphRefresh is set, the value still changes and bindings are
                // still notified, but no refresh message is sent.
                if (!SuppressShowOnGraphRefresh)
                {
                    IServiceHelper.Send(RefreshMathsChannels.Create(value, false));
                }
            }
        }
    }

    internal bool SuppressShowOnGraphRefresh { get; set; }

    /// <summary>
    /// Debugger display string.
    /// </summary>
    private string DebugString => this.ToString();

    ChannelTypes channelTypeBackingField;

    [JsonProperty()]
    public ChannelTypes ChannelType
    {
        get => channelTypeBackingField;
        set
        {
            if (SetProperty(ref channelTypeBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    [JsonProperty]
    public string GroupCaption { get; set; } = string.Empty;

    [JsonProperty]
    public string MasterGroupCaption { get; set; } = string.Empty;

    /// <summary>
    /// A readonly field can still be assigned through SetProperty inside an init accessor, so these
    /// values are fixed once object initialization ends.
    /// </summary>
    readonly bool isStandardChannelBackingField;

    [JsonProperty()]
    public bool IsStandardChannel
    {
        get => isStandardChannelBackingField;
        private init => SetProperty(ref isStandardChannelBackingField, value);
    }

    string channelNameBackingField = string.Empty;

    [JsonProperty()]
    public string ChannelName
    {
        get => channelNameBackingField;
        set
        {
            if (SetProperty(ref channelNameBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    int? groupIdBackingField;

    /// <summary>
    /// Not persisted. It is set through SetProperty without marking the channel dirty, and the sort
    /// orders below behave the same way.
    /// </summary>
    public int? GroupId
    {
        get
        {
            return this.groupIdBackingField;
        }

        set
        {
            base.SetProperty(ref this.groupIdBackingField, value);
        }
    }

    int groupSortOrderBackingField;

    public int GroupSortOrder
    {
        get
        {
            return this.groupSortOrderBackingField;
        }

        set
        {
            base.SetProperty(ref this.groupSortOrderBackingField, value);
        }
    }

    int masterGroupSortOrderBackingField;

    public int MasterGroupSortOrder
    {
        get
        {
            return this.masterGroupSortOrderBackingField;
        }

        set
        {
            base.SetProperty(ref this.masterGroupSortOrderBackingField, value);
        }
    }

    /// <summary>
    /// Builds a new list on every read, with the caption and units joined by a space. For example,
    /// Speed and km/h give "Speed km/h", and empty units leave a trailing space.
    /// </summary>
    public List<string> SearchTexts
    {
        get
        {
            var result = new List<string>(1)
            {
                CaptionWithoutUnits +" "+ Units
            };
            return result;
        }
    }

    readonly string captionWithoutUnitsBackingField = string.Empty;

    [JsonProperty()]
    public string CaptionWithoutUnits
    {
        get => captionWithoutUnitsBackingField;
        init => SetProperty(ref captionWithoutUnitsBackingField, value);
    }

    readonly string expressionBuilderChannelKeyBackingField = string.Empty;

    [JsonProperty()]
    public string ExpressionBuilderChannelKey
    {
        get => expressionBuilderChannelKeyBackingField;
        private init => SetProperty(ref expressionBuilderChannelKeyBackingField, value);
    }

    string unitsBackingField = string.Empty;

    [JsonProperty()]
    public string Units
    {
        get => unitsBackingField;
        set
        {
            if (SetProperty(ref unitsBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    bool integrateBackingField;

    [JsonProperty()]
    public bool Integrate
    {
        get => integrateBackingField;
        set
        {
            if (SetProperty(ref integrateBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    bool accumulateBackingField;

    [JsonProperty()]
    public bool Accumulate
    {
        get => accumulateBackingField;
        set
        {
            if (SetProperty(ref accumulateBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    /// <summary>
    /// Starts as an empty read-only collection, so it is not null before a value is assigned.
    /// </summary>
    ReadOnlyCollection<ExpressionElement> elementsUsedBackingField = new([]);
    [JsonProperty()]
    public ReadOnlyCollection<ExpressionElement> ElementsUsed
    {
        get => elementsUsedBackingField;
        set => SetProperty(ref elementsUsedBackingField, value);
    }

    string expressionBackingField = string.Empty;

    [JsonProperty()]
    public string Expression
    {
        get => expressionBackingField;
        set
        {
            if (SetProperty(ref expressionBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    string expressionErrorBackingField = string.Empty;

    /// <summary>
    /// Changes to ExpressionError do not set IsDirty.
    /// </summary>
    [JsonProperty()]
    public string ExpressionError
    {
        get => expressionErrorBackingField;
        set => SetProperty(ref expressionErrorBackingField, value);
    }

    string descriptionBackingField = string.Empty;

    [JsonProperty()]
    public string Description
    {
        get => descriptionBackingField;
        set
        {
            if (SetProperty(ref descriptionBackingField, value))
            {
                this.IsDirty = true;
            }
        }
    }

    public object Clone()
    {
        // The object initializer runs property setters. On the clone, Integrate, Accumulate and
        // Description can therefore set IsDirty when they differ from what the constructor
        // produced, and ShowOnGraph can send a chart refresh message. ElementsUsed ends up as the
        // same collection instance as on the source.
        var result = new MathsChannel(
            ChannelName,
            Units,
            Expression,
            ChannelType)
        {
            IsStandardChannel = IsStandardChannel,
            GroupId = GroupId,
            GroupSortOrder = GroupSortOrder,
            MasterGroupSortOrder = MasterGroupSortOrder,
            CaptionWithoutUnits = CaptionWithoutUnits,
            ExpressionBuilderChannelKey = ExpressionBuilderChannelKey,
            GroupCaption = GroupCaption,
            MasterGroupCaption = MasterGroupCaption,
            Integrate = Integrate,
            Accumulate = Accumulate,
            ElementsUsed = ElementsUsed,
            Expression = Expression,
            ExpressionError = ExpressionError,
            Description = Description,
            IsPrivate = IsPrivate,
            ShowOnGraph = ShowOnGraph
        };

        return result;
    }

    /// <summary>
    /// Maths channels end with their expression, and every other type ends with its type name.
    /// </summary>
    public override string ToString() =>
        $"Id={Id}, " +
        $"Nam={ChannelName}, " +
        $"Cap={CaptionWithoutUnits}, " +
        $"Int={Integrate}, " +
        $"Acc={Accumulate}" +
        $"{(ChannelType == ChannelTypes.Maths ? ", Exp=" + Expression : $", Type={ChannelType}")}";
}
