using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// A data series class for the report graphs.
/// </summary>
public class ReportDataSeries : ObservableObject
{
    /// <summary>
    /// Gets or sets the series name.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
        get => nameBackingField;
        set => SetProperty(ref nameBackingField, value);
    }

    /// <summary>
    /// Gets or sets the data series that contains the individual GraphDataItems.
    /// </summary>
    /// <value>The items.</value>
    public List<ReportGraphDataItem> Items
    {
        get => itemsBackingField;
        set => SetProperty(ref itemsBackingField, value);
    }

    private string nameBackingField = string.Empty;
    private List<ReportGraphDataItem> itemsBackingField = [];
}
