/*
 * Supplies two fixed column descriptions, Best Lap and Circuit, for the Actipro shell open dialog
 * that lists session files. Every member returns a constant, and Key and Name both return
 * CanonicalName, so a column's identity and its shown title are the same string and change
 * together.
 */
using System.Windows;
using ActiproSoftware.Shell;
using ActiproSoftware.Windows.Controls.Grids;

namespace CircuitToolsV3.Implementations.Views.CustomVboOpenDialog;

/// <summary>
/// The Best Lap Property class.
/// </summary>
public class BestLapShellProperty : IShellProperty
{
    /// <summary>
    /// Gets the canonical name of the property.
    /// </summary>
    public string CanonicalName => 
        "Best Lap";

    /// <summary>
    /// No default sort direction is set for this column.
    /// </summary>
    public ColumnSortDirection ColumnDefaultSortDirection => 
        ColumnSortDirection.Neither;

    public HorizontalAlignment ColumnHorizontalAlignment => 
        HorizontalAlignment.Left;

    public double DefaultColumnWidth => 
        70;

    public bool IsNameProperty => 
        false;

    public object Key => 
        CanonicalName;

    public string Name => 
        CanonicalName;
}

/// <summary>
/// The Circuit Shell Property class.
/// </summary>
public class CircuitShellProperty : IShellProperty
{
    /// <summary>
    /// Gets the canonical name of the property.
    /// </summary>
    public string CanonicalName => 
        "Circuit";

    public ColumnSortDirection ColumnDefaultSortDirection => 
        ColumnSortDirection.Neither;

    public HorizontalAlignment ColumnHorizontalAlignment => 
        HorizontalAlignment.Left;

    public double DefaultColumnWidth => 
        150;         // Allow Circuit Map thumbnails visible

    public bool IsNameProperty =>
        false;

    public object Key => 
        CanonicalName;

    public string Name => 
        CanonicalName;
}
