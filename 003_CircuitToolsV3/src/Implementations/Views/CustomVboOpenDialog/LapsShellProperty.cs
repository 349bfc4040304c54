/*
 * Describes a shell column whose key, name and canonical name are all the string "Laps". The
 * column sorts ascending, aligns left, defaults to 40 units wide and is not the name property.
 */
using System.Windows;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

public class LapsShellProperty : IShellProperty {
    public string CanonicalName => "Laps";
    public ColumnSortDirection ColumnDefaultSortDirection => ColumnSortDirection.Ascending;
    public HorizontalAlignment ColumnHorizontalAlignment => HorizontalAlignment.Left;
    public double DefaultColumnWidth => 40d;
    public bool IsNameProperty => false;
    public object Key => CanonicalName;
    public string Name => CanonicalName;
}
