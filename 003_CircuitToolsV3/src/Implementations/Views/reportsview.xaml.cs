/*
 * Shows the report chart window and links it to the report settings through messages. On
 * construction it takes its view model from the service helper and registers with the default weak
 * messenger, so chart requests are answered with ReportGraph. Loading marks the settings ready,
 * then requests a report, as the generate command also does. Closing clears the chart links and
 * unregisters.
 */
using ActiproSoftware.Windows.Controls.Charts;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CircuitToolsV3.Implementations.Views
{
    /// <summary>
    /// Interaction logic for ReportsView.xaml
    /// </summary>
    public partial class ReportsView : Window, IRecipient<ChartRequestMessage>
    {
        public static readonly RoutedCommand GenerateReportCommand = new RoutedCommand();

        public ReportsView()
        {
            this.InitializeComponent();
            this.DataContext = IServiceHelper.GetService<IReportsViewModel>();
            SettingsPanel.DataContext = IServiceHelper.GetService<IReportSettingsViewModel>();
            // RegisterAll subscribes every IRecipient interface this window implements, here only
            // ChartRequestMessage; Window_Closing undoes it.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        public void Receive(ChartRequestMessage message)
        {
            message.Reply(ReportGraph);
        }

        private void GenerateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IServiceHelper.Send(ReportSetupFinishedMessage.Create());
            e.Handled = true;
        }

        private void ChannelTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is LibraryChannelModel channel)
            {
                IServiceHelper.GetService<IReportSettingsViewModel>().SelectedChannelModel = channel;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the request is sent, so the first report is asked for with
            // settings already marked ready.
            IServiceHelper.GetService<IReportSettingsViewModel>().IsInitialized = true;
            IServiceHelper.Send(ReportSetupFinishedMessage.Create());
            e.Handled = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            IServiceHelper.GetService<IReportSettingsViewModel>().ChartReference = null;
            ReportGraph = null;
            this.DataContext = null;
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        private void ReportGraph_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Sent with no label visibility, while enter and leave pass Always and Auto.
            IServiceHelper.Send(LabelVisibilityMessage.Create());
        }

        private void ReportGraph_MouseEnter(object sender, MouseEventArgs e)
        {
            IServiceHelper.Send(LabelVisibilityMessage.Create(LabelVisibility.Always));
        }

        private void ReportGraph_MouseLeave(object sender, MouseEventArgs e)
        {
            IServiceHelper.Send(LabelVisibilityMessage.Create(LabelVisibility.Auto));
        }
    }
}
