// Plain stand-in written for this project: the expression editor, a text box whose text is the
// expression, with an error text set by whoever checks the expression, and the channel elements
// the expression uses (its variable names, read by the ExpressionEvaluator replacement).
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Melmevo.MathsChannel;

namespace Melmevo.WPF.Controls;

public class ExpressionBuilder2 : TextBox
{
    public static readonly DependencyProperty ExpressionProperty = DependencyProperty.Register(
        nameof(Expression), typeof(string), typeof(ExpressionBuilder2),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((ExpressionBuilder2)d).ElementsUsed = new ReadOnlyCollection<ExpressionElement>(
                new ExpressionEvaluator((string)e.NewValue, true).Variables.Select(ExpressionElement.FromInsertText).ToList())));

    public static readonly DependencyProperty ElementsUsedProperty = DependencyProperty.Register(
        nameof(ElementsUsed), typeof(ReadOnlyCollection<ExpressionElement>), typeof(ExpressionBuilder2),
        new FrameworkPropertyMetadata(new ReadOnlyCollection<ExpressionElement>(new List<ExpressionElement>()), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register(
        nameof(Error), typeof(string), typeof(ExpressionBuilder2), new PropertyMetadata(string.Empty));

    public ExpressionBuilder2()
    {
        SetBinding(TextProperty, new Binding(nameof(Expression)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
    }

    public string Expression
    {
        get => (string)GetValue(ExpressionProperty);
        set => SetValue(ExpressionProperty, value);
    }

    /// <summary>The channel elements the expression uses, one for each variable name, e.g. "prev_speed".</summary>
    public ReadOnlyCollection<ExpressionElement> ElementsUsed
    {
        get => (ReadOnlyCollection<ExpressionElement>)GetValue(ElementsUsedProperty);
        set => SetValue(ElementsUsedProperty, value);
    }

    /// <summary>Empty when the expression has no error.</summary>
    public string Error
    {
        get => (string)GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }
}
