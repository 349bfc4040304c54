/*
 * Declares the main window view model: the current circuit and available layouts, recent files,
 * progress bar values, visibility flags for the sessions, graph, video and map views, full-screen
 * state and saved tool window sizes.
 */
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMainViewModel : IInitializeService, IFontSize
    {
        string ApplicationTitle { get; }
        ICircuitModel CurrentCircuit { get; set; }
        ObservableCollection<ICircuitModel> AvailableCircuitLayouts { get; set; }
        RecentDocumentManager RecentFilesManager { get; set; }
        int ProgressMaximumValue { get; set; }
        int ProgressCurrentValue { get; set; }
        string ProgressText { get; set; }
        Visibility ProgressVisible { get; set; }
        bool DisplaySessionsView { get; set; }   
        bool DisplayGraphView { get; set; }
        bool DisplayVideoView { get; set; }
        bool DisplayMapView { get; set; }
        /// <summary>
        /// Holds one bool for each Views value, so the visibility of the views can be stored as a
        /// set.
        /// </summary>
        Dictionary<Views, bool> PreFullScreenViewState { get; set; }
        Views LastView { get; set; }
        Views CurrentView { get; set; }
        bool CurrentViewIsFullScreen { get; set; }
        bool CurrentShow { get; set; }
        (double, double, double, double, double, double, double, double) ToolWindowSizes { get; set; }
        /// <summary>
        /// A separate flag, because the eight-double ToolWindowSizes tuple is made of value types
        /// and has no null state to show it is unset.
        /// </summary>
        bool ToolWindowSizesSet { get; set; }
        bool SuspendMainViewKeyPreview { get; set; }
        Dictionary<string, bool> ViewState { get; set; }
    }
}
