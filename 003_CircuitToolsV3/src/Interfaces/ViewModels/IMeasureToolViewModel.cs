/*
 * Defines the contract for the measure tool, which compares channel values between a start cursor
 * and an end cursor on a selected lap. Extending IRecipient for four message types means an
 * implementer registered with a CommunityToolkit messenger has a Receive method called for each
 * vertical-line and threshold-line message. Results come in two arrays, plus commands for
 * dragging, expanding, exporting, copying and jumping to a cursor.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Windows.Input;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMeasureToolViewModel : IFontSize,
        IRecipient<VerticalChartLineChangedMessage>,
        IRecipient<VerticalThresholdLineExchangeMessage>,
        IRecipient<VerticalThresholdLineChangedMessage>,
        IRecipient<VerticalThresholdLineMovedToLocationOnMapMessage>
    {
        /// <summary>
        /// These constant interface members give the string keys for the start line and the end
        /// line. Both keys must stay distinct.
        /// </summary>
        public const string StartKey = "MeasureToolStartLine";
        public const string EndKey = "MeasureToolEndLine";

        ILapViewModel[] AvailableLaps { get; set; }
        ILapViewModel SelectedLap { get; set; }
        MeasurementResult[] ChannelResults { get; set; }
        MeasurementResult[] FixedResults { get; set; }
        double StartCursorValue { get; set; }
        double EndCursorValue { get; set; }
        /// <summary>
        /// Raised so the host can close the tool. Subscribers are attached to the instance.
        /// </summary>
        event EventHandler Close;

        ICommand VerticalThresholdLineDraggedCommand { get; }
        ICommand ToggleExpandSelectionCommand { get; }
        ICommand ExportToCsvCommand { get; }
        ICommand CopyCommand { get; }
        ICommand JumpToCursorValueCommand { get; }

        void RefreshData();
        /// <summary>
        /// filePath is optional and defaults to null. The method returns the CSV text as a string.
        /// </summary>
        string GenerateCsvContent(string filePath = null);
    }
}
