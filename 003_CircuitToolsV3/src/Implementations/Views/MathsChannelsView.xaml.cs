/*
 * Hosts the calculated-channel editor window and turns its buttons, text edits and window closing
 * into messages sent through IServiceHelper, so the view itself holds almost no channel state. The
 * view model comes from the service container and supplies the selected item and the library tree,
 * while the channel service says whether Apply has anything to commit. Delete and Clear send one
 * removal message per channel, and Add sends a request and then moves focus to the name box. OK
 * and Cancel set closeHandled before closing, which changes what the Closing handler sends.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Views
{
    /// <summary>
    /// Interaction logic for MathsChannelsView.xaml
    /// </summary>
    public partial class MathsChannelsView : Window
    {
        public static readonly RoutedCommand AddNewCommand = new();
        public static readonly RoutedCommand DeleteCommand = new();
        public static readonly RoutedCommand OkayCommand = new();
        public static readonly RoutedCommand ApplyCommand = new();
        public static readonly RoutedCommand CancelCommand = new();
        public static readonly RoutedCommand ClearCommand = new();

        /// <summary>
        /// Set by OK and Cancel before they call Close, so that OnWindowClosing can tell a button
        /// close from a close through the title bar or the keyboard.
        /// </summary>
        private bool closeHandled;

        public MathsChannelsView()
        {
            this.InitializeComponent();
            // The view model is resolved here rather than passed in, so the window must be created
            // after the service container is ready.
            this.DataContext = IServiceHelper.GetService<IMathsChannelsViewModel>();

            // Removing the handler before adding it keeps exactly one subscription, so the closing
            // logic runs once per close.
            this.Closing -= this.OnWindowClosing;
            this.Closing += this.OnWindowClosing;

            // Registers this window for messenger messages. The closing handler unregisters it
            // again.
            WeakReferenceMessenger.Default.RegisterAll(this);
            Owner = Application.Current.MainWindow;
        }

        #region Event Handlers

        /// <summary>
        /// Fires when the Channel Maths window is closing. Clears the selectedItem property from the ViewModel and deletes 
        /// the temporary channel in the MathsChannelService
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (this.DataContext is IMathsChannelsViewModel mathsChannelViewModel)
            {
                // The selection is cleared on every close path before any close message is sent.
                mathsChannelViewModel.SelectedItem = null!;

                // If we've not come from the Okay/Cancel button, then send the message without reverting changes.
                if (!this.closeHandled)
                {
                    // Sent only for closes that did not come from OK or Cancel. OK sends its own
                    // CloseSender first, so the message never goes out twice.
                    IServiceHelper.Send(CloseMathsChannelsView.Create());
                }
            }

            // Used by the OpenChannelTransformChannel in the InitialiseService to determine if we need to load a temporary channel.
            IServiceHelper.Send(DialogResultMessage.Create(System.Windows.Forms.DialogResult.OK));

            // After closing, the window receives no further messages and drops its Closing
            // subscription.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            this.Closing -= this.OnWindowClosing;
        }

        /// <summary>
        /// This executes the add new channel command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="executedRoutedEventArgs"></param>
        private void OnAddNewCommandExecuted(object? sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            IServiceHelper.Send(AddMathsChannel.Create());
            executedRoutedEventArgs.Handled = true;

            // Runs at Input priority, after queued data-binding and render work, so the name box
            // receives focus and selects its text once it shows the newly added channel.
            Dispatcher.BeginInvoke(() =>
            {
                this.ChannelNameTextBox.Focus();
                this.ChannelNameTextBox.SelectAll();
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// This executes the delete channel command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="executedRoutedEventArgs"></param>
        private void OnDeleteCommandExecuted(object? sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            // Return if the source of the Command isn't a button.
            if (executedRoutedEventArgs.OriginalSource is not Button)
            {
                // Handled is left false, so the command keeps routing when it was not raised by a
                // button.
                return;
            }

            if (this.DataContext is IMathsChannelsViewModel mathsChannelViewModel)
            {
                // Return if the selected item is an invalid maths channel.
                if (mathsChannelViewModel.SelectedItem is not { IsMathsChannel: true })
                {
                    // Nothing is removed unless a maths channel is selected. This covers both no
                    // selection and a selected node that is not a maths channel.
                    return;
                }

                // Send a message to remove the selected channel from the library.
                IServiceHelper.Send(DeleteMathsChannel.Create(mathsChannelViewModel.SelectedItem));
                // The selection is cleared after the removal message is sent, so the view model no
                // longer points at the removed channel.
                mathsChannelViewModel.SelectedItem = null!;
            }

            executedRoutedEventArgs.Handled = true;
        }

        /// <summary>
        /// This executes the okay command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOkayCommandExecuted(object? sender, ExecutedRoutedEventArgs e)
        {
            // Must be set before Close, because Close raises OnWindowClosing synchronously and
            // reads this flag there.
            this.closeHandled = true;

            IServiceHelper.Send(SaveMathsChannels.Create());
            IServiceHelper.Send(CloseMathsChannelsView.Create());
            e.Handled = true;

            this.Close();
        }

        /// <summary>
        /// This executes the apply command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnApplyCommandExecuted(object? sender, ExecutedRoutedEventArgs e)
        {
            // While the expression has an error, Apply does nothing and the event stays unhandled.
            if (this.EditorHasError)
            {
                return;
            }

            IServiceHelper.Send(SaveMathsChannels.Create());
            e.Handled = true;
        }

        /// <summary>
        /// Determines if we can apply the changes to the maths channel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnApplyCommandCanExecute(object? sender, CanExecuteRoutedEventArgs e)
        {
            // WPF calls this whenever it re-queries commands, so the Apply button is enabled only
            // when the expression has no error and the channel service reports pending changes.
            e.CanExecute = !this.EditorHasError && IServiceHelper.GetService<IMathsChannelService>().HasPendingChanges();
            e.Handled = true;
        }

        /// <summary>
        /// This executes the cancel command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancelCommandExecuted(object? sender, ExecutedRoutedEventArgs e)
        {
            if (this.EditorHasError)
            {
                return;
            }

            // Setting the flag stops OnWindowClosing from sending a CloseSender for this close.
            this.closeHandled = true;

            IServiceHelper.Send(CancelMathsChannels.Create());
            e.Handled = true;

            this.Close();
        }

        /// <summary>
        /// Checks if the maths channel editor currently has an error associated with it. This is required to prevent the apply and okay
        /// buttons from being pressed when an error exists.
        /// </summary>
        private bool EditorHasError =>
                this.DataContext is IMathsChannelsViewModel mathsChannelViewModel && mathsChannelViewModel.SelectedItem is { IsMathsChannel: true }
            ? !string.IsNullOrWhiteSpace(this.ExpressionBuilder.Error)
            : false;

        /// <summary>
        /// This executes the clear command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClearCommandExecuted(object? sender, ExecutedRoutedEventArgs e)
        {
            if (this.DataContext is not IMathsChannelsViewModel mathsChannelViewModel)
            {
                return;
            }

            // Only the first top-level section whose ShowClearButton is true is cleared. If no
            // section has it set, the command does nothing and stays unhandled.
            var sectionNode = mathsChannelViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => s.ShowClearButton);
            if (sectionNode is null)
            {
                return;
            }

            // Convert the collection to a queue. Doing this stops us from getting a cannot modify collection while iterating exception. The queue can only be filled once.
            var channelsList = new System.Collections.Concurrent.ConcurrentQueue<LibraryChannelModel>(sectionNode.Children.OfType<LibraryChannelModel>());

            foreach (var channel in channelsList)
            {
                // Each channel gets its own removal message, so its handler runs once per channel
                // in the section.
                IServiceHelper.Send(DeleteMathsChannel.Create(channel));
            }
            channelsList.Clear();
            // This empties every child of the section, including any children that are not
            // LibraryChannelModel and so got no removal message.
            sectionNode.Children.Clear();

            e.Handled = true;
        }

        private void OnChannelNameTextBoxLostFocus(object? sender, RoutedEventArgs e)
        {
            IServiceHelper.Send(CommitMathsChannel.Create());
        }

        private void OnChannelNameTextBoxTextChanged(object? sender, TextChangedEventArgs e)
        {
            var textbox = sender as TextBox;
            if (textbox is null)
            {
                return;
            }

            // Every edit to the name, including each keystroke, sends the full current text.
            IServiceHelper.Send(TextMessage.Create(textbox.Text));
        }

        /// <summary>
        /// The library tree's selection becomes the view model's selected item, which loads a maths
        /// channel into the editor.
        /// </summary>
        private void OnLibrarySelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (this.DataContext is IMathsChannelsViewModel mathsChannelViewModel && e.NewValue is LibraryChannelModel channel)
            {
                mathsChannelViewModel.SelectedItem = channel;
            }
        }

        /// <summary>
        /// Wired to both keyboard focus and mouse capture in the library tree template, so a click
        /// and a tab both select the whole text.
        /// </summary>
        private void OnTextBoxGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            var textBox = routedEventArgs.OriginalSource as TextBox;
            if (textBox is null)
            {
                return;
            }

            // Marking the event handled and then selecting from 0 to Text.Length selects all the
            // text. An empty box simply gets an empty selection.
            routedEventArgs.Handled = true;
            textBox.SelectionStart = 0;
            textBox.SelectionLength = textBox.Text.Length;
        }

        #endregion
    }
}
