using System;
using System.Windows;
using System.Windows.Input;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMeasureToolViewModel : IFontSize,
        IRecipient<ClosePanelMessage>,
        IRecipient<SessionViewModelChangedMessage>,
        IRecipient<CancelSignalMessage>,
        IRecipient<CursorUpdateMessage>
    {
        public const string StartKey = "MeasureToolStartLine";
        public const string EndKey = "MeasureToolEndLine";
        ILapViewModel[] AvailableLaps { get; set; }
        ILapViewModel SelectedLap { get; set; }
        MeasurementResult[] ChannelResults { get; set; }
        MeasurementResult[] FixedResults { get; set; }
        double StartCursorValue { get; set; }
        double EndCursorValue { get; set; }
        
        event EventHandler Close;
        
        ICommand VerticalThresholdLineDraggedCommand { get; }
        ICommand ToggleExpandSelectionCommand { get; }
        ICommand ExportToCsvCommand { get; }
        ICommand CopyCommand { get; }
        
        /// <summary>
        /// Refresh the data without a new selection but using the same timestamps and laps
        /// </summary>
        void RefreshData();
        
        /// <summary>
        /// Generate CSV content from the measurement results
        /// </summary>
        /// <param name="filePath">Optional file path for the CSV file used for metadata</param>
        /// <returns>CSV content as string</returns>
        string GenerateCsvContent(string? filePath = null);
    }
}
