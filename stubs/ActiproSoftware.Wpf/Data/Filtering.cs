// Plain stand-in written for this project: data filters that decide whether an item is shown.
namespace ActiproSoftware.Windows.Data.Filtering;

public enum DataFilterResult
{
    Included,
    Excluded,
}

public abstract class DataFilterBase
{
    public abstract DataFilterResult Filter(object item, object context);
}

/// <summary>A filter on the text in <see cref="Value"/>.</summary>
public abstract class StringFilterBase : DataFilterBase
{
    public string Value { get; set; }

    /// <summary>
    /// True when the filter text is empty or the item text contains it, ignoring case.
    /// </summary>
    protected bool FilterByString(string itemText, string filterText)
    {
        if (string.IsNullOrEmpty(filterText))
            return true;

        return itemText != null && itemText.Contains(filterText, StringComparison.CurrentCultureIgnoreCase);
    }
}
