/*
 * Describes a shell column whose key, name and canonical name are all the string "Session Length".
 * The column sorts ascending, aligns left, defaults to 95 units wide and is not the name property.
 */
using System.Windows;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

public class SessionLengthShellProperty : IShellProperty {
    public string CanonicalName => "Session Length";
    public ColumnSortDirection ColumnDefaultSortDirection => ColumnSortDirection.Ascending;
    public HorizontalAlignment ColumnHorizontalAlignment => HorizontalAlignment.Left;
    public double DefaultColumnWidth => 95d;
    public bool IsNameProperty => false;
    public object Key => CanonicalName;
    public string Name => CanonicalName;
}
