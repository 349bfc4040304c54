// Plain stand-in written for this project: the tree/list control and column sort directions.
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Grids;

public enum ColumnSortDirection
{
    Unsorted,
    Ascending,
    Descending,
}

/// <summary>A list box standing in for the tree list box; items are shown flat.</summary>
public class TreeListBox : ListBox
{
}
