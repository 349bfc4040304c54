/*
 * Models the nodes of the channel library tree and the helpers the tree view uses with them.
 * LibraryItemModel holds the bindable state shared by every node, and LibrarySectionModel is a
 * header node that groups child nodes. The string filter decides which channel nodes stay visible
 * for a search and always keeps every other node. The template selector picks a XAML template by
 * node type. Checking a node is the one change that reaches outside the tree, because it sends a
 * chart refresh message.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes;

public class LibraryItemModel : ObservableObject
{
    public ObservableCollection<LibraryItemModel> Children {
        get => childrenBackingField;
        set => SetProperty(ref childrenBackingField, value);
    }

    ObservableCollection<LibraryItemModel> childrenBackingField = [];

    bool isExpandedBackingField;

    public bool IsExpanded {
        get => isExpandedBackingField;
        set => SetProperty(ref isExpandedBackingField, value);
    }

    bool isSelectableBackingField;

    public bool IsSelectable {
        get => isSelectableBackingField;
        set => SetProperty(ref isSelectableBackingField, value);
    }

    bool isSelectedBackingField;

    public bool IsSelected {
        get => isSelectedBackingField;
        set => SetProperty(ref isSelectedBackingField, value);
    }

    bool isCheckedBackingField;

    public bool IsChecked {
        get => isCheckedBackingField;
        set
        {
            // SetProperty returns true only when the value actually changes, so setting the same
            // value twice sends no refresh message.
            if (SetProperty(ref isCheckedBackingField, value))
            {
                IServiceHelper.Send(RefreshMathsChannels.Create(value, false));
            }
        }
    }

    string nameBackingField = string.Empty;

    public string Name {
        get => nameBackingField;
        set => SetProperty(ref nameBackingField, value);
    }

    /// <summary>
    /// Gives the name followed by the checked state, for example "Speed True".
    /// </summary>
    public override string ToString() => $"{Name} {IsChecked}";
}

public class LibraryItemModelStringFilter : StringFilterBase
{
    public override DataFilterResult Filter(object item, object context)
    {
        // Nodes that are not channels, such as sections, are always included, so a search never
        // hides them.
        if (item is not LibraryChannelModel dataItem)
        {
            return DataFilterResult.Included;
        }

        // A channel stays visible if any one of its four texts matches. When InternalMathsChannel
        // is null, null is passed as its text.
        if (FilterByString(dataItem.Name, this.Value) == false &&
            FilterByString(dataItem.MathsChannel.ChannelName, this.Value) == false &&
            FilterByString(dataItem.MathsChannel.Description, this.Value) == false &&
            FilterByString(dataItem.InternalMathsChannel?.Value, this.Value) == false)
        {
            return DataFilterResult.Excluded;
        }

        return DataFilterResult.Included;
    }
}

public class LibraryItemTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject dependencyObject)
    {
        // Without a FrameworkElement there is nothing to look resources up from, so no template is
        // chosen.
        if (dependencyObject is not FrameworkElement frameworkElement)
        {
            return null;
        }

        // FindResource searches up the element tree for the key and throws if the key is missing,
        // rather than returning null.
        return item switch
        {
            LibrarySectionModel => frameworkElement.FindResource("SectionTemplate") as DataTemplate,
            LibraryChannelModel => frameworkElement.FindResource("ChannelTemplate") as DataTemplate,
            _ => null
        };
    }
}

public class LibrarySectionModel : LibraryItemModel
{
    public LibrarySectionModel(string name)
    {
        Name = name;
        // Sections start expanded and are not selectable.
        IsExpanded = true;
        IsSelectable = false;
    }

    /// <summary>
    /// Chains to the name-only constructor, so the expanded and non-selectable defaults still
    /// apply.
    /// </summary>
    public LibrarySectionModel(string name, bool showClearButton) : this(name)
    {
        ShowClearButton = showClearButton;
    }

    bool showClearButtonBackingField;

    public bool ShowClearButton {
        get => showClearButtonBackingField;
        set => SetProperty(ref showClearButtonBackingField, value);
    }

    public override string ToString() => $"{Name}";
}
