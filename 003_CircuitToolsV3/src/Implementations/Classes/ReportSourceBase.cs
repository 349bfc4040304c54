using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes;

public  class ReportSourceBase : ObservableObject
{
    #region Private Members

    private ReportSourceType flagsBackingField;
    private bool isSelectableBackingField;
    private bool isSelectedBackingField;
    private bool isCheckedBackingField;
    private bool isHeadingBackingField;
    private string nameBackingField = string.Empty;
    private string prefixBackingField = string.Empty;
    private ObservableCollection<ReportSourceBase> childrenBackingField = [];
    private string itemKeyBackingField = string.Empty;

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets or sets the report source flag
    /// </summary>
    /// <value>An enumeration flag.</value>
    public ReportSourceType Flags
    {
        get => flagsBackingField;
        set => SetProperty(ref flagsBackingField, value);
    }

    /// <summary>
    /// Gets or sets whether the source can be user selected.
    /// </summary>
    /// <value>The is selectable.</value>
    public bool IsSelectable
    {
        get => isSelectableBackingField;
        set => SetProperty(ref isSelectableBackingField, value);
    }

    /// <summary>
    /// Gets or sets whether the source item is currently selected (highlighted)
    /// </summary>
    /// <value>The is selected.</value>
    public bool IsSelected
    {
        get => isSelectedBackingField;
        set => SetProperty(ref isSelectedBackingField, value);
    }

    private bool isExpandedBackingField = true;
    
    /// <summary>
    /// Gets or sets whether the item is expanded or not in the TreeView
    /// </summary>
    /// <value>The expanded.</value>
    public bool IsExpanded
    {
        get => isExpandedBackingField;
        set => SetProperty(ref isExpandedBackingField, value);
    }

    /// <summary>
    /// Gets or sets whether the item is a heading
    /// </summary>
    /// <value>Is heading.</value>
    public bool IsHeading
    {
        get => isHeadingBackingField;
        set => SetProperty(ref isHeadingBackingField, value);
    }

    /// <summary>
    /// Gets or sets the item's name
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
        get => nameBackingField;
        set => SetProperty(ref nameBackingField, value);
    }

    /// <summary>
    /// Gets or sets the prefix for the report source item.
    /// </summary>
    /// <value>The prefix.</value>
    public string Prefix
    {
        get=> prefixBackingField;
        set=>SetProperty(ref prefixBackingField, value);
    }
    
    /// <summary>
    /// Gets or sets the item's data key.
    /// </summary>
    /// <value>The item key.</value>
    public string ItemKey { get => itemKeyBackingField;
        set=>SetProperty(ref itemKeyBackingField, value); }

    /// <summary>
    /// Gets or sets a collection of ReportSourceBase objects that are children of the current item.
    /// </summary>
    /// <value>The children.</value>
    public  ObservableCollection<ReportSourceBase> Children
    {
        get => childrenBackingField;
        set => SetProperty(ref childrenBackingField, value);
    }

    /// <summary>
    /// Gets or sets whether the item is checked.
    /// </summary>
    /// <value>The is checked.</value>
    public bool IsChecked
    {
        get => isCheckedBackingField;

        set
        {
            if (!SetProperty(ref isCheckedBackingField, value))
            {
                return; 
            }
            IServiceHelper.Send(TriggerSignalMessage.Create());
        }
    }

    #endregion
}
