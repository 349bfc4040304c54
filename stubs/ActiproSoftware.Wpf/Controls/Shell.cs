// Plain stand-in written for this project: the shell list view, its item view-models and the
// adapter that creates them.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;

namespace ActiproSoftware.Windows.Controls.Shell;

public class ShellObjectViewModel : INotifyPropertyChanged
{
    private object tag;

    public ShellObjectViewModel(IShellObject model)
    {
        Model = model;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public IShellObject Model { get; }

    public string Name => Model?.Name;

    public string FileSystemPath => Model?.FileSystemPath;

    public object Tag
    {
        get => tag;
        set
        {
            if (Equals(tag, value))
                return;
            tag = value;
            OnPropertyChanged();
        }
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public override string ToString() => Name;
}

public class ShellObjectItemAdapter
{
    public virtual bool GetIsLoading(TreeListBox ownerControl, object item) => false;

    /// <summary>No background menu unless a derived adapter supplies one.</summary>
    public virtual ContextMenu GetBackgroundContextMenu(TreeListBox ownerControl, ShellObjectViewModel rootViewModel) => null;

    protected internal virtual ShellObjectViewModel CreateShellObjectViewModel(TreeListBox ownerControl, IShellObject shellObject)
        => new ShellObjectViewModel(shellObject);
}

/// <summary>
/// Lists the children of <see cref="CurrentFolder"/>, as given by <see cref="DefaultShellService"/>,
/// as view-models made by <see cref="ItemAdapter"/>.
/// </summary>
public class ShellListView : TreeListBox
{
    public static readonly DependencyProperty CurrentFolderProperty = DependencyProperty.Register(
        nameof(CurrentFolder), typeof(IShellObject), typeof(ShellListView), new PropertyMetadata(null, (d, _) => ((ShellListView)d).Refresh()));

    public WindowsShellService DefaultShellService { get; set; } = new WindowsShellService();

    public ShellObjectItemAdapter ItemAdapter { get; set; } = new ShellObjectItemAdapter();

    public IShellObject CurrentFolder
    {
        get => (IShellObject)GetValue(CurrentFolderProperty);
        set => SetValue(CurrentFolderProperty, value);
    }

    public void Refresh()
    {
        var children = DefaultShellService.CreateObjectChildren(CurrentFolder);
        ItemsSource = children.Select(child => ItemAdapter.CreateShellObjectViewModel(this, child)).ToList();
        ContextMenu = ItemAdapter.GetBackgroundContextMenu(this, CurrentFolder == null ? null : new ShellObjectViewModel(CurrentFolder));
    }
}
