/*
 * Defines a Best Lap column for the Actipro shell file list: 70 units wide, left aligned and
 * unsorted by default, with a localized header.
 */
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;
using CircuitToolsV3.Properties;
using System.Windows;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;
public class BestLapShellProperty : IShellProperty
{
    private const double DEFAULT_COLUMN_WIDTH = 70;
    public string CanonicalName => "Best Lap";

    public string Name => Resources.VboColumnBestLap;

    public ColumnSortDirection ColumnDefaultSortDirection => ColumnSortDirection.Unsorted;

    public HorizontalAlignment ColumnHorizontalAlignment => HorizontalAlignment.Left;

    public double DefaultColumnWidth => DEFAULT_COLUMN_WIDTH;

    /// <summary>
    /// Key reuses the fixed canonical name, so the column keeps the same identity whatever language
    /// Name is shown in.
    /// </summary>
    public object Key => CanonicalName;

    public bool IsNameProperty => false;
}
