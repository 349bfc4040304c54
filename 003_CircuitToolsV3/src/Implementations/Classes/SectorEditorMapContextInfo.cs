/*
 * Supplies the map header for the sector editor and whether the clear-all action is available.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Map Context Info for Sector Editor
/// </summary>
public class SectorEditorMapContextInfo : ObservableRecipient, IMapContextInfo
{
    public bool ShowHeader => true;

    public string HeaderText => LocalizationService.Instance["SectorEditor"] ?? string.Empty;

    public bool CanClearAll { get; private set; }

    public void Refresh()
    {
        IMapViewModel mapVM = IServiceHelper.GetService<IMapViewModel>();
        // CanClearAll is only recalculated here, so it stays stale until Refresh is called after
        // the splits are edited.
        CanClearAll = mapVM.EditedSectorSplits.Count > 0;
        OnPropertyChanged(nameof(CanClearAll));
    }
}
