// Plain stand-in written for this project: a column (property) shown for shell objects.
using System.Collections.ObjectModel;
using System.Windows;
using ActiproSoftware.Windows.Controls.Grids;

namespace ActiproSoftware.Shell;

public interface IShellProperty
{
    string CanonicalName { get; }

    string Name { get; }

    ColumnSortDirection ColumnDefaultSortDirection { get; }

    HorizontalAlignment ColumnHorizontalAlignment { get; }

    double DefaultColumnWidth { get; }

    bool IsNameProperty { get; }

    object Key { get; }
}

public class ShellPropertyCollection : Collection<IShellProperty>
{
}

/// <summary>One of the base columns the shell service offers, keyed by its canonical name.</summary>
internal sealed class ShellProperty(string canonicalName, string name, double width, bool isNameProperty = false,
    HorizontalAlignment alignment = HorizontalAlignment.Left) : IShellProperty
{
    public string CanonicalName { get; } = canonicalName;
    public string Name { get; } = name;
    public ColumnSortDirection ColumnDefaultSortDirection => IsNameProperty ? ColumnSortDirection.Ascending : ColumnSortDirection.Unsorted;
    public HorizontalAlignment ColumnHorizontalAlignment { get; } = alignment;
    public double DefaultColumnWidth { get; } = width;
    public bool IsNameProperty { get; } = isNameProperty;
    public object Key => CanonicalName;
}
