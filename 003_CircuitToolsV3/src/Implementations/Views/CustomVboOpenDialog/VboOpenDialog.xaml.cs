/*
 * The open dialog for data files. It lists the .vbo files of a folder and hands each one to a
 * VboMetadataProcessor, which fills the row's circuit, lap count, best lap and session length in
 * the background (rows already read are taken from CustomShellService's cache). The window size,
 * position, column widths and sort column come from the saved open-dialog settings and are saved
 * again when the dialog closes; a column header click sorts by that column (again: reversed).
 * FileNames holds the chosen files after an OK.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Shell;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using Microsoft.Win32;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

public partial class VboOpenDialog : Window
{
    private readonly VboMetadataProcessor processor = new();
    private readonly IVboOpenDialogueSettings? settings;

    /// <summary>
    /// The row property each column header sorts by.
    /// </summary>
    private static readonly Dictionary<string, string> SortProperties = new()
    {
        ["Name"] = nameof(FileOpenAndTransferFileViewModel.DisplayName),
        ["Circuit"] = nameof(FileOpenAndTransferFileViewModel.CircuitName),
        ["Laps"] = nameof(FileOpenAndTransferFileViewModel.LapCount),
        ["Best lap"] = nameof(FileOpenAndTransferFileViewModel.BestLap),
        ["Length"] = nameof(FileOpenAndTransferFileViewModel.SessionLength),
        ["Date modified"] = nameof(FileOpenAndTransferFileViewModel.DateModified),
    };

    public ObservableCollection<FileOpenAndTransferFileViewModel> Files { get; } = new();

    public string[] FileNames { get; private set; } = [];

    /// <summary>
    /// Holds the selected file and, once CustomVboOpenDialogueService has read it, its session information.
    /// </summary>
    public IFileOpenAndTransferViewModel FileDialogViewModel { get; } = IServiceHelper.GetService<IFileOpenAndTransferViewModel>();

    public VboOpenDialog(string folder)
    {
        InitializeComponent();
        DataContext = this;
        FileDialogViewModel.InformationViewModel = null;

        settings = IServiceHelper.Send(VboOpenDialogSettingsRequest.Create()) is { HasReceivedResponse: true } request ? request.Response : null;
        if (settings != null)
        {
            Width = settings.WindowWidth;
            Height = settings.WindowHeight;
            if (settings.WindowLeft is double left && settings.WindowTop is double top)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }

            foreach (var column in Columns.Columns)
            {
                if (settings.VboOpenDialogueColumnsSettings.TryGetValue((string)column.Header, out var columnSettings) && columnSettings is { Width: > 0 })
                {
                    column.Width = columnSettings.Width;
                }
            }

            if (!string.IsNullOrEmpty(settings.SortColumn))
            {
                Sort(settings.SortColumn, string.Equals(settings.SortDirection, nameof(ListSortDirection.Descending)) ? ListSortDirection.Descending : ListSortDirection.Ascending);
            }
        }

        ShowFolder(folder);
    }

    private void OnColumnHeaderClick(object sender, RoutedEventArgs e)
    {
        if ((e.OriginalSource as GridViewColumnHeader)?.Column?.Header is not string header)
        {
            return;
        }

        var current = CollectionViewSource.GetDefaultView(Files).SortDescriptions.FirstOrDefault();
        var direction = current.PropertyName == SortProperties.GetValueOrDefault(header) && current.Direction == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        Sort(header, direction);
        if (settings != null)
        {
            settings.SortColumn = header;
            settings.SortDirection = direction.ToString();
        }
    }

    private void Sort(string header, ListSortDirection direction)
    {
        if (!SortProperties.TryGetValue(header, out var propertyName))
        {
            return;
        }

        var view = CollectionViewSource.GetDefaultView(Files);
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new SortDescription(propertyName, direction));
    }

    private void ShowFolder(string folder)
    {
        Files.Clear();
        if (!Directory.Exists(folder))
        {
            return;
        }

        FolderPath.Text = folder;
        foreach (var path in Directory.EnumerateFiles(folder, "*.vbo").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            if (CustomShellService.VboMetadataCache.TryGetValue(path, out var cachedRow))
            {
                Files.Add(cachedRow);
                continue;
            }

            var row = new FileOpenAndTransferFileViewModel(Path.GetFileName(path), path, File.GetLastWriteTime(path), false, false, null);
            Files.Add(row);
            processor.EnqueueFile(path, row);
        }
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = FolderPath.Text };
        if (dialog.ShowDialog(this) == true)
        {
            ShowFolder(dialog.FolderName);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FileList.SelectedItem is not FileOpenAndTransferFileViewModel file)
        {
            return;
        }

        var path = Path.GetFullPath(file.FullPath);
        FileDialogViewModel.SelectedObject = new ShellObjectViewModel(new FileSystemShellObject(Path.GetFileName(path), ShellObjectKind.File, path));
        IServiceHelper.Send(FileSystemPathMessage.Create(path));
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        FileNames = FileList.SelectedItems.Cast<FileOpenAndTransferFileViewModel>().Select(f => f.FullPath).ToArray();
        if (FileNames.Length > 0)
        {
            DialogResult = true;
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        processor.StopProcessing();
        if (settings == null)
        {
            return;
        }

        settings.WindowLeft = Left;
        settings.WindowTop = Top;
        settings.WindowWidth = ActualWidth;
        settings.WindowHeight = ActualHeight;
        foreach (var column in Columns.Columns)
        {
            settings.VboOpenDialogueColumnsSettings[(string)column.Header] = new VboOpenDialogueColumnSettings { ColumnName = (string)column.Header, Width = column.ActualWidth };
        }

        IServiceHelper.Send(VboOpenDialogueSettingsMessage.Create(settings));
    }
}
