/*
 * Code-behind for the modal updater window that closes it whenever its current view model raises
 * RequestClose, ending the caller's ShowDialog.
 */
using System;
using System.Windows;

namespace Melmevo.AutoUpdate.Wpf;

/// <summary>
/// Modal WPF window for the auto-update UI.
///
/// State and commands live on <see cref="UpdaterViewModel"/>. This file
/// only wires up the close request, so the VM can ask the dialog to close
/// when automatic close fires.
/// </summary>
public partial class UpdaterView : Window
{
    public UpdaterView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching a replaced view model stops it from closing this window later.
        if (e.OldValue is UpdaterViewModel oldVm)
        {
            oldVm.RequestClose -= OnRequestClose;
        }

        if (e.NewValue is UpdaterViewModel newVm)
        {
            newVm.RequestClose += OnRequestClose;
        }
    }

    private void OnRequestClose(object sender, EventArgs e)
    {
        Close();
    }
}
