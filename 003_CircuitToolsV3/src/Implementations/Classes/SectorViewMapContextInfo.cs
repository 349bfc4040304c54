/*
 * Supplies header text and lap data for the map while the sector view is shown, and copies both
 * from the map view model on each Refresh. The constructor calls Refresh, so the map view model
 * must already be resolvable when this object is built.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using System.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Map Context Info for Sector View
/// </summary>
public class SectorViewMapContextInfo : ObservableRecipient, IMapContextInfo
{
    public SectorViewMapContextInfo()
    {
        LapData = [];
        Refresh();
    }

    int selectedSector;

    public bool ShowHeader => true;

    public string HeaderText => string.Format(LocalizationService.Instance["SectorButtonStringFormat"] ?? string.Empty, selectedSector);

    public BindingList<IMapDataViewModel> LapData { get; private set; }

    public void Refresh()
    {
        var mapVM = IServiceHelper.GetService<IMapViewModel>();
        // A null selected sector is shown as 0 in the header.
        selectedSector = mapVM.SelectedSector ?? 0;

        // Holds the map view model's own list rather than a copy, and the notifications below make
        // bindings pick up the new reference.
        LapData = mapVM.LapData;

        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(LapData));
    }
}
