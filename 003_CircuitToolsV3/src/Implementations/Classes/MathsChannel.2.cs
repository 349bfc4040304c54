using System.Collections.ObjectModel;
using System.Diagnostics;
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// The <see cref="MathsChannel"/> class.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
[DebuggerDisplay(@"{DebugString}")]
public partial class MathsChannel : ObservableObject, IExpressionBuilderChannelItem, IChannelOrganiserItem, ICloneable
{
    /// <summary>
    /// Gets or sets a value indicating whether this is the Integrate property is true.
    /// </summary>
    private bool integrateBackingField;

    /// <summary>
    /// Gets or sets a value indicating whether this is the Accumulate property is true.
    /// </summary>
    private bool accumulateBackingField;

    /// <summary>
    /// Gets a value indicating whether the IsStandardChannel property is true.
    /// </summary>
    private readonly bool isStandardChannelBackingField;

    /// <summary>
    /// Gets or sets the GroupId property.
    /// </summary>
    private int? groupIdBackingField;

    /// <summary>
    /// Gets or sets the GroupSortOrder property.
    /// </summary>
    private int groupSortOrderBackingField;

    /// <summary>
    /// Gets or sets the MasterGroupSortOrder property.
    /// </summary>
    private int masterGroupSortOrderBackingField;

    /// <summary>
    /// Gets or sets the ChannelType property.
    /// </summary>
    private ChannelTypes channelTypeBackingField;

    /// <summary>
    /// Initializes a new instance of the <see cref="MathsChannel"/> class.
    /// </summary>
    [JsonConstructor]
    public MathsChannel()
    {
        IsPrivate = false;
    }

    /// <summary>
    /// Gets a value indicating whether the IsPrivate property is true.
    /// </summary>
    public bool IsPrivate { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether the IsDirty property is true.
    /// </summary>
    public bool IsDirty { get; set; }

    /// <summary>
    /// Gets or sets the ChannelType property.
    /// </summary>
    [JsonProperty]
    public ChannelTypes ChannelType
    {
        get => channelTypeBackingField;
        set
        {
            if (SetProperty(ref channelTypeBackingField, value))
            {
                IsDirty = true;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the channel is a standard channel.
    /// </summary>
    [JsonProperty]
    public bool IsStandardChannel
    {
        get => isStandardChannelBackingField;
        private init => SetProperty(ref isStandardChannelBackingField, value);
    }

    /// <summary>
    /// Gets or sets the channel name.
    /// </summary>
    [JsonProperty]
    public string ChannelName
    {
        get => channelNameBackingField;
        set
        {
            if (SetProperty(ref channelNameBackingField, value))
            {
                IsDirty = true;
            }
        }
    }

    /// <summary>
    /// Gets or sets the group id.
    /// </summary>
    public int? GroupId
    {
        get => groupIdBackingField;
        set => SetProperty(ref groupIdBackingField, value);
    }

    /// <summary>
    /// Gets or sets the group sort order.
    /// </summary>
    public int GroupSortOrder
    {
        get => groupSortOrderBackingField;
        set => SetProperty(ref groupSortOrderBackingField, value);
    }

    /// <summary>
    /// Gets or sets the master group sort order.
    /// </summary>
    public int MasterGroupSortOrder
    {
        get => masterGroupSortOrderBackingField;
        set => SetProperty(ref masterGroupSortOrderBackingField, value);
    }

    /// <summary>
    /// Gets the SearchText property.
    /// </summary>
    public List<string> SearchTexts => [CaptionWithoutUnits + " " + Units];

    /// <summary>
    /// Gets the channel caption without units.
    /// </summary>
    [JsonProperty]
    public string CaptionWithoutUnits
    {
        get => captionWithoutUnitsBackingField;
        init => this.SetProperty(ref captionWithoutUnitsBackingField, value);
    }

    /// <summary>
    /// Gets a <see cref="string"/> used for finding the <see cref="MathsChannel"/> in a <see cref="ExpressionBuilder"/>.
    /// </summary>
    [JsonProperty]
    public string ExpressionBuilderChannelKey
    {
        get => expressionBuilderChannelKeyBackingField;
        private init => this.SetProperty(ref expressionBuilderChannelKeyBackingField, value);
    }

    /// <summary>
    /// Gets or sets the channel units.
    /// </summary>
    [JsonProperty]
    public string Units
    {
        get => unitsBackingField;
        set
        {
            if (SetProperty(ref unitsBackingField, value))
            {
                IsDirty = true;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether or not to integrate the channel.
    /// </summary>
    [JsonProperty]
    public bool Integrate
    {
        get => integrateBackingField;
        set
        {
            if (SetProperty(ref integrateBackingField, value))
            {
                IsDirty = true;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether or not to accumulate the channel.
    /// </summary>
    [JsonProperty]
    public bool Accumulate
    {
        get => accumulateBackingField;
        set
        {
            if (SetProperty(ref accumulateBackingField, value))
            {
                IsDirty = true;
            }
        }
    }

    /// <summary>
    /// Gets or sets the array of <see cref="ExpressionElement"/>s that are relevant for this channel.
    /// </summary>
    [JsonProperty]
    public ReadOnlyCollection<ExpressionElement> ElementsUsed
    {
        get => elementsUsedBackingField;
        set => SetProperty(ref elementsUsedBackingField, value);
    }

    /// <summary>
    /// Gets or sets the expression.
    /// </summary>
    [JsonProperty]
    public string Expression
    {
        get => expressionBackingField;
        set
        {
            if (!SetProperty(ref expressionBackingField, value))
            {
                return;
            }

            IsDirty = true;
        }
    }

    /// <summary>
    /// Gets or sets the expression error.
    /// </summary>
    [JsonProperty]
    public string ExpressionError
    {
        get => expressionErrorBackingField;
        set => SetProperty(ref expressionErrorBackingField, value);
    }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    [JsonProperty]
    public string Description
    {
        get => descriptionBackingField;
        set
        {
            if (!SetProperty(ref descriptionBackingField, value))
            {
                return;
            }

            IsDirty = true;
        }
    }

    /// <summary>
    /// Gets the Group caption property.
    /// </summary>
    [JsonProperty]
    public string GroupCaption { get; set; } = string.Empty;

    /// <summary>
    /// Gets the Master Group caption property.
    /// </summary>
    [JsonProperty]
    public string MasterGroupCaption { get; set; } = string.Empty;

    /// <inheritdoc/>
    public object Clone() => new MathsChannel(ChannelName, Units, Expression, ChannelType)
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
    };

    /// <inheritdoc />
    public override string ToString() => $@"Id={Id}, Nam={ChannelName}, Cap={CaptionWithoutUnits}, Int={Integrate}, Acc={Accumulate}{(ChannelType == ChannelTypes.Maths ? @", Exp=" + Expression : $@", Type={ChannelType}")}";

    /// <summary>
    /// Gets the debug string.
    /// </summary>
    private string DebugString => ToString();

    /// <summary>
    /// Gets or sets the channel caption without units.
    /// </summary>
    private readonly string captionWithoutUnitsBackingField = string.Empty;

    /// <summary>
    /// Gets or sets the channel Description.
    /// </summary>
    private string descriptionBackingField = string.Empty;

    /// <summary>
    /// Gets or sets the channel units.
    /// </summary>
    private string unitsBackingField = string.Empty;

    /// <summary>
    /// Gets or sets the expression.
    /// </summary>
    private string expressionBackingField = string.Empty;

    /// <summary>
    /// Gets or sets the expression error.
    /// </summary>
    private string expressionErrorBackingField = string.Empty;

    /// <summary>
    /// Gets a <see cref="string"/> used for finding the <see cref="MathsChannel"/> in a <see cref="ExpressionBuilder"/>.
    /// </summary>
    private readonly string expressionBuilderChannelKeyBackingField = string.Empty;

    /// <summary>
    /// Gets or sets the array of <see cref="ExpressionElement"/>s that are relevant for this channel.
    /// </summary>
    private ReadOnlyCollection<ExpressionElement> elementsUsedBackingField = new([]);

    /// <summary>
    /// Gets or sets the channel name.
    /// </summary>
    private string channelNameBackingField = string.Empty;

#pragma warning disable IDE1006
    internal string Id = DateTime.Now.Ticks.ToString(@"X16");
#pragma warning restore IDE1006
}
