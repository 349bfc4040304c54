// Plain stand-in written for this project: the ribbon button with its checked state and the
// checkable command parameter that carries that state to and from command handlers.
using System.Windows;

namespace ActiproSoftware.Windows.Controls.Ribbon.Input
{
    public interface ICheckableCommandParameter
    {
        bool? IsChecked { get; set; }

        /// <summary>Set by a handler that has written the new state into IsChecked.</summary>
        bool Handled { get; set; }
    }

    public class CheckableCommandParameter : ICheckableCommandParameter
    {
        public bool? IsChecked { get; set; }

        public bool Handled { get; set; }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    using System.Windows.Input;
    using ActiproSoftware.Windows.Controls.Ribbon.Input;

    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            nameof(IsChecked), typeof(bool?), typeof(Button), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            nameof(Label), typeof(string), typeof(Button), new PropertyMetadata(null, OnLabelChanged));

        // Held here because CommandManager keeps only a weak reference to the handler.
        private readonly EventHandler requerySuggested;

        public Button()
        {
            requerySuggested = (_, _) => QueryCheckedState();
            CommandManager.RequerySuggested += requerySuggested;
            Loaded += (_, _) => QueryCheckedState();
        }

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            if (button.Content == null || button.Content is string)
                button.Content = e.NewValue;
        }

        /// <summary>
        /// Whenever commands are re-queried, a checkable parameter is passed to CanExecute; a handler
        /// that marks it handled sets the button's checked state.
        /// </summary>
        private void QueryCheckedState()
        {
            if (CommandParameter is not ICheckableCommandParameter parameter || Command is not RoutedCommand command)
                return;

            parameter.IsChecked = IsChecked;
            parameter.Handled = false;
            command.CanExecute(parameter, CommandTarget ?? this);
            if (parameter.Handled)
                IsChecked = parameter.IsChecked;
        }

        /// <summary>
        /// A checkable parameter gets the current state before the command runs; when the handler
        /// marks it handled, the state it wrote becomes the button's.
        /// </summary>
        protected override void OnClick()
        {
            if (CommandParameter is ICheckableCommandParameter parameter)
            {
                parameter.IsChecked = IsChecked;
                parameter.Handled = false;
                base.OnClick();
                if (parameter.Handled)
                    IsChecked = parameter.IsChecked;
                return;
            }

            base.OnClick();
        }
    }
}
