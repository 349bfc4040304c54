/*
 * Shows measurement results in two data grids, a per-channel grid above a single-record fixed
 * grid, and keeps them visually aligned by copying each channel-grid column's width onto the
 * matching fixed-grid column. Width syncing starts when the channel grid loads and repeats after
 * each of its layout passes. The isSyncing flag stops a second pass from starting while one is
 * running. Selection is kept in only one grid at a time. A double-click on a minimum or maximum
 * cell passes that row's cursor value to the view model's jump command. Closing always sends an
 * End state message, whether the user closed the window or the view model asked it to close.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Views
{
    /// <summary>
    /// Interaction logic for MeasureToolView.xaml
    /// </summary>
    public partial class MeasureToolView : Window
    {
        #region Private fields

        /// <summary>
        /// Set once closing has begun, so that a close request from the view model does not call
        /// Close again. Calling Close on a window that is already closing throws.
        /// </summary>
        private bool isClosing;
        private bool isSyncing;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasureToolView"/> class.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public MeasureToolView(IMeasureToolViewModel viewModel)
        {
            // The DataContext is set before InitializeComponent, so bindings in the XAML resolve
            // against the view model as soon as they are created.
            this.DataContext = viewModel;
            this.Owner = Application.Current.MainWindow;
            this.InitializeComponent();

            viewModel.Close += this.OnViewModelClose;
            this.Closing += this.OnWindowClosing;
        }

        #endregion

        #region Event handlers

        private void OnDataGridLoaded(object sender, RoutedEventArgs e)
        {
            this.SyncAllColumnWidths();
            // Subscribed only after the first load, so every later layout pass of the channel grid
            // starts another width sync.
            this.ChannelResultsDataGrid.LayoutUpdated += this.OnDataGridLayoutUpdated;
        }

        /// <summary>
        /// These are display positions, not definition order. If a user reorders the columns, the
        /// mapping follows whatever column is now shown at position 2 or 3.
        /// </summary>
        private const int MinColumnIndex = 2;
        private const int MaxColumnIndex = 3;

        private void SyncAllColumnWidths()
        {
            // Check for null columns before starting the task. This prevents the App hanging.
            if (this.ChannelResultsDataGrid is null ||
                this.FixedResultsDataGrid is null ||
                this.isSyncing)
            {
                return;
            }

            // The sync runs as a separate task, and its result is not awaited here.
            this.isSyncing = true;
            Task.Factory.StartNew(this.SyncAllColumnWidthsAsync);
        }

        private async Task SyncAllColumnWidthsAsync()
        {
            this.isSyncing = true;

            try
            {
                // The loop bound is the smaller of the two column counts. Each width copy is
                // queued on the UI dispatcher at ApplicationIdle and awaited before the next one,
                // so each copy runs after pending layout work.
                for (int i = 0; i < this.ChannelResultsDataGrid.Columns.Count && i < this.FixedResultsDataGrid.Columns.Count; i++)
                {
                    await Application.Current.Dispatcher.InvokeAsync(
                           () =>
                           {
                               // The counts are checked again inside the callback, because columns
                               // may have changed between queuing and running.
                               if (i < this.FixedResultsDataGrid.Columns.Count &&
                                   i < this.ChannelResultsDataGrid.Columns.Count)
                               {
                                   // For example, a channel column 1 with an ActualWidth of 85
                                   // makes fixed column 1 exactly 85 wide.
                                   this.FixedResultsDataGrid.Columns[i].Width =
                                       this.ChannelResultsDataGrid.Columns[i].ActualWidth;
                               }
                           },
                           DispatcherPriority.ApplicationIdle); // Ensure layout is complete
                }
            }
            finally
            {
                // The flag is reset in finally, so a failed pass does not block every later sync.
                this.isSyncing = false;
            }
        }


        /// <summary>
        /// Called when the view model requests to close the view.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnViewModelClose(object? sender, EventArgs e)
        {
            if (!this.isClosing)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Handles the Closing event of the Window control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The instance containing the event data.</param>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            this.isClosing = true;
            // Sent on every close path, including closes requested by the view model.
            WeakReferenceMessenger.Default.Send(CursorUpdateMessage.Create(CursorUpdateMessage.UpdateState.End));
        }

        private void OnDataGridLayoutUpdated(object? sender, EventArgs e)
        {
            this.SyncAllColumnWidths();
        }

        #endregion

        #region Private methods

        private void OnChannelResultsDataGridSelectionChanged(object? sender, SelectedCellsChangedEventArgs e)
        {
            // Unselect any selected row in the fixed results data grid when a row in the channel results data grid is selected.
            if (this.ChannelResultsDataGrid.SelectedItem is not null)
            {
                // You can unselect all items in the fixed results data grid, because it only has one record.
                this.FixedResultsDataGrid.UnselectAll();
            }
        }

        private void OnFixedResultsDataGridSelectionChanged(object? sender, SelectedCellsChangedEventArgs e)
        {
            // Unselect any selected rows in the channel results data grid when a row in the fixed results data grid is selected.
            if (this.FixedResultsDataGrid.SelectedItem is not null)
            {
                // Unselect all rows in the channel results data grid.
                this.ChannelResultsDataGrid.UnselectAll();
            }
        }

        private void OnCellDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is not IMeasureToolViewModel vm)
            {
                return;
            }

            if (e.OriginalSource is not DependencyObject originalSource)
            {
                return;
            }

            // Get the clicked cell
            var cell = FindVisualChild<DataGridCell>(originalSource);
            // The walk up from the clicked element stops at the first DataGridCell. Clicks outside
            // a cell, or on rows that are not MeasurementResult, are ignored.
            if (cell?.DataContext is not MeasurementResult row)
            {
                return;
            }

            // For example, a double-click on the cell at display index 3 picks
            // row.MaximumCursorValue. Any column other than 2 or 3 gives null and ends the
            // handler.
            double? cursorValue = cell.Column?.DisplayIndex switch
            {
                MinColumnIndex => row.MinimumCursorValue,
                MaxColumnIndex => row.MaximumCursorValue,
                _ => null
            };

            if (!cursorValue.HasValue)
            {
                return;
            }

            // CanExecute is checked with the same value, so a value the view model rejects is
            // dropped without raising an error.
            if (vm.JumpToCursorValueCommand.CanExecute(cursorValue))
            {
                vm.JumpToCursorValueCommand.Execute(cursorValue);
            }
        }


        /// <summary>
        /// Walks up the visual tree from the given element to find the first element of the given type
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject child) where T : DependencyObject
        {
            // The element itself is tested first, then each visual parent in turn. The method
            // returns null once the top of the tree is reached without a match.
            for (DependencyObject current = child; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is T result)
                    return result;
            }
            return null;
        }

        #endregion
    }
}
