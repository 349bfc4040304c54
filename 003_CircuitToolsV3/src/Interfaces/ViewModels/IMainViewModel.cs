/*
 * Defines the contract for the main window's view model: the selected circuit and circuit layouts,
 * the recent-files list, a progress bar, which views are shown, full-screen and tool-window layout
 * state, and the corner-label choice. Implementers must also satisfy IInitializeService and
 * IFontSize.
 */
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMainViewModel : Services.IInitializeService, IFontSize
    {
        string ApplicationTitle { get; }
        Interfaces.Models.ICircuitModel CurrentCircuit { get; set; }
        ObservableCollection<Interfaces.Models.ICircuitModel> AvailableCircuitLayouts { get; set; }
        RecentDocumentManager RecentFilesManager { get; set; }
        /// <summary>
        /// The progress bar uses int values, while IOperationProgressViewModel uses doubles, so
        /// values passed between the two must be converted.
        /// </summary>
        int ProgressMaximumValue { get; set; }
        int ProgressCurrentValue { get; set; }
        string ProgressText { get; set; }
        Visibility ProgressVisible { get; set; }
        bool DisplaySessionsView { get; set; }
        bool DisplayGraphView { get; set; }
        bool DisplayVideoView { get; set; }
        bool DisplayMapView { get; set; }
        /// <summary>
        /// CornerLabelDisplays lists the choices, and CornerLabelDisplay holds the chosen one.
        /// OnCornerLabelDisplayChanged is exposed so callers can trigger the change handling
        /// directly.
        /// </summary>
        List<CornerLabelDisplay> CornerLabelDisplays { get; }
        CornerLabelDisplay CornerLabelDisplay { get; set; }
        void OnCornerLabelDisplayChanged();
        /// <summary>
        /// Keyed by the Views enum, so it holds at most one bool per view.
        /// </summary>
        Dictionary<Views, bool> PreFullScreenViewState { get; set; }
        Views LastView { get; set; }
        Views CurrentView { get; set; }
        bool CurrentViewIsFullScreen { get; set; }
        bool CurrentShow { get; set; }
        (double histogramSignature, double exportHistogramsSignature, double summarySignature, double smallChartsSignature, double mathsChannelsSignature, double chartWindowSignature, double reportSettingsSignature, double mapLegendSignature) ToolWindowSizes { get; set; }
        bool ToolWindowSizesSet { get; set; }
        bool SuspendMainViewKeyPreview { get; set; }
        Dictionary<string, bool> ViewState { get; set; }
    }
}
