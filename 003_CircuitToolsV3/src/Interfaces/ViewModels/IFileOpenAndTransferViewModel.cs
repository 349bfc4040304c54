/*
 * Extends the file transfer contract with ActiproSoftware Shell selection state for opening files.
 * It holds a single selected shell object and a list of selected ones, display text for the
 * selection, and panel visibilities. It also carries a session information view model and
 * open-dialogue settings. It raises PropertyChanged and PropertyChanging so WPF bindings can
 * follow every setter.
 */
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;
using System.Windows;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IFileOpenAndTransferViewModel :
        IFileTransferViewModel,
        IFontSize,
        System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.INotifyPropertyChanging
    {
        int CheckboxColumnWidth { get; set; }
        Visibility TransferPanelVisibility { get; set; }
        ActiproSoftware.Windows.Controls.Shell.ShellObjectViewModel SelectedObject { get; set; }
        List<ActiproSoftware.Windows.Controls.Shell.ShellObjectViewModel> SelectedObjects { get; set; }
        string SelectedItemsDisplayText { get; set; }
        CircuitTools.SessionInformationViewModel InformationViewModel { get; set; }
        Visibility RenameVisibility { get; set; }
        IVboOpenDialogueSettings IVboOpenDialogueSettings { get; set; }
    }
}
