// Plain stand-in written for this project: the expression editor, a text box whose text is the
// expression, with an error text set by whoever checks the expression.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Melmevo.WPF.Controls;

public class ExpressionBuilder2 : TextBox
{
    public static readonly DependencyProperty ExpressionProperty = DependencyProperty.Register(
        nameof(Expression), typeof(string), typeof(ExpressionBuilder2),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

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

    /// <summary>Empty when the expression has no error.</summary>
    public string Error
    {
        get => (string)GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }
}
