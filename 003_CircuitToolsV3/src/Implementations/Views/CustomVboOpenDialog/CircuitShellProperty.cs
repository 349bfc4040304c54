/*
 * Defines a Circuit column for the Actipro shell file list. It is 150 units wide, left aligned,
 * unsorted by default and has a localized header.
 */
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;
using CircuitToolsV3.Properties;
using System.Windows;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

/// <summary>
/// Circuit shell properties.
/// </summary>
public class CircuitShellProperty : IShellProperty
{
    private const double DEFAULT_COLUMN_WIDTH = 150;
    public string CanonicalName => "Circuit";

    public string Name => Resources.VboColumnCircuit;

    public ColumnSortDirection ColumnDefaultSortDirection => ColumnSortDirection.Unsorted;

    public HorizontalAlignment ColumnHorizontalAlignment => HorizontalAlignment.Left;

    public double DefaultColumnWidth => DEFAULT_COLUMN_WIDTH;

    /// <summary>
    /// Key is the non-localized canonical name, so it stays stable when the resource text for Name
    /// changes with the UI language.
    /// </summary>
    public object Key => CanonicalName;

    public bool IsNameProperty => false;
}
