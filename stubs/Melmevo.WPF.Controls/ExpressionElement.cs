// Plain stand-in written for this project: the parts of a maths-channel expression (channels,
// parameters) as the expression builder hands them to the program, with the name prefixes that
// select a channel's previous value, rate of change, accumulation or integral.
using Melmevo.DataSource;

namespace Melmevo.WPF.Controls;

public enum ExpressionElementType
{
    Channel,
    Parameter,
}

public enum ElementMode
{
    None,
    Previous,
    RateOfChange,
    Accumulate,
    Integrate,
}

public class ExpressionElement
{
    public ExpressionElement(ExpressionElementType type, string innerTextWithoutMode, ElementMode mode = ElementMode.None, MelmevoChannel channel = null)
    {
        Type = type;
        InnerTextWithoutMode = innerTextWithoutMode ?? string.Empty;
        Mode = mode;
        Channel = channel;
    }

    public ExpressionElementType Type { get; }

    public ElementMode Mode { get; }

    /// <summary>The name as written without its mode prefix, e.g. "speed".</summary>
    public string InnerTextWithoutMode { get; }

    /// <summary>The name as it stands in the expression, e.g. "prev_speed".</summary>
    public string InsertText => ElementPrefixFromMode(Mode) + InnerTextWithoutMode;

    /// <summary>The channel a Channel or Parameter element reads; null when none is bound.</summary>
    public MelmevoChannel Channel { get; private set; }

    /// <summary>The name of the channel or parameter as written, without its mode prefix.</summary>
    public string ChannelName => InnerTextWithoutMode;

    /// <summary>The units of the bound channel; empty when none is bound.</summary>
    public string ChannelUnit => Channel?.Units ?? string.Empty;

    /// <summary>Binds the element to a channel found for its name.</summary>
    public void SetChannel(MelmevoChannel channel) => Channel = channel;

    /// <summary>The channel element a variable name of an expression stands for, e.g. "prev_speed".</summary>
    public static ExpressionElement FromInsertText(string insertText)
    {
        var mode = new[] { ElementMode.Previous, ElementMode.RateOfChange, ElementMode.Accumulate, ElementMode.Integrate }
            .FirstOrDefault(m => insertText.StartsWith(ElementPrefixFromMode(m), StringComparison.Ordinal) && insertText.Length > ElementPrefixFromMode(m).Length);
        return new ExpressionElement(ExpressionElementType.Channel, insertText[ElementPrefixFromMode(mode).Length..], mode);
    }

    public static string ElementPrefixFromMode(ElementMode mode) => mode switch
    {
        ElementMode.Previous => "prev_",
        ElementMode.RateOfChange => "roc_",
        ElementMode.Accumulate => "accum_",
        ElementMode.Integrate => "intgr_",
        _ => string.Empty,
    };

    public override string ToString() => InsertText;
}

/// <summary>A channel offered to the expression builder, found by its key.</summary>
public interface IExpressionBuilderChannelItem
{
    string ExpressionBuilderChannelKey { get; }
}

/// <summary>A channel that can be placed in the channel organiser.</summary>
public interface IChannelOrganiserItem
{
}
