/*
 * Backs the sector editor's map header: an always-shown localized title, and a Clear All flag that
 * Refresh recomputes from the map view model's edited sector splits.
 */
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes;

public class SectorEditorMapContextInfo : ObservableRecipient, IMapContextInfo
{
    /// <inheritdoc/>
    public bool ShowHeader => true;

    /// <inheritdoc/>
    public string HeaderText => LocalizationService.Instance[@"SectorEditor"] ?? string.Empty;

    /// <summary>
    /// Can the "Clear All" command be enabled?
    /// </summary>
    public bool CanClearAll { get; private set; }

    /// <inheritdoc/>
    public void Refresh()
    {
        var mapViewModel = IServiceHelper.GetService<IMapViewModel>();
        CanClearAll = mapViewModel.EditedSectorSplits.Count > 0;
        // The auto-property setter raises no change notification, so bindings see the new value
        // only through this call.
        OnPropertyChanged(nameof(CanClearAll));
    }
}
