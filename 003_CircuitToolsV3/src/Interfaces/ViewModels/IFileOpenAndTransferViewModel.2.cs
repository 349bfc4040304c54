/*
 * Extends the file transfer view model contract with file-open state: an observable list of file
 * items, shell object selections, visibility flags and session information. It also requires both
 * INotifyPropertyChanged and INotifyPropertyChanging, so bound views can react both before and
 * after a property changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using ActiproSoftware.Windows.Controls.Shell;
using CircuitTools;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IFileOpenAndTransferViewModel : IFileTransferViewModel, INotifyPropertyChanged, INotifyPropertyChanging
    {
        ObservableCollection<FileOpenAndTransferFileViewModel> FileItems { get; set; }
        int CheckboxColumnWidth { get; set; }
        Visibility TransferPanelVisibility { get; set; }
        ShellObjectViewModel SelectedObject { get; set; }
        /// <summary>
        /// A list of selected shell objects that sits alongside the single SelectedObject.
        /// </summary>
        List<ShellObjectViewModel> SelectedObjects { get; set; }
        string SelectedItemsDisplayText { get; set; }
        SessionInformationViewModel InformationViewModel { get; set; }
        Visibility RenameVisibility { get; set; }
        IVboOpenDialogueSettings IVboOpenDialogueSettings { get; set; }
    }
}
