/*
 * One loaded session in the sessions pane: its key and name, the laps, the ideal lap, the entry
 * that stands for the whole session, and whether the session is selected.
 */
using System.Collections.ObjectModel;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.ViewModels;

public class SessionViewModel : ObservableObject, ISessionViewModel
{
    private string keyBackingField = string.Empty;
    public string Key { get => keyBackingField; set => SetProperty(ref keyBackingField, value); }

    private string displayNameBackingField = string.Empty;
    public string DisplayName { get => displayNameBackingField; set => SetProperty(ref displayNameBackingField, value); }

    private ObservableCollection<ILapViewModel> lapViewModelsBackingField = new ObservableCollection<ILapViewModel>();
    public ObservableCollection<ILapViewModel> LapViewModels { get => lapViewModelsBackingField; set => SetProperty(ref lapViewModelsBackingField, value); }

    private ILapViewModel idealLapViewModelBackingField;
    public ILapViewModel IdealLapViewModel { get => idealLapViewModelBackingField; set => SetProperty(ref idealLapViewModelBackingField, value); }

    private bool isSelectedBackingField;
    public bool IsSelected { get => isSelectedBackingField; set => SetProperty(ref isSelectedBackingField, value); }

    private ILapViewModel wholeSessionViewModelBackingField;
    public ILapViewModel WholeSessionViewModel { get => wholeSessionViewModelBackingField; set => SetProperty(ref wholeSessionViewModelBackingField, value); }

    /// <summary>
    /// Re-reads the sector figures of every lap (and of the ideal and whole-session entries), then
    /// tells the bindings that the lap list may have changed.
    /// </summary>
    public void RefreshLaps()
    {
        foreach (var lapViewModel in LapViewModels)
        {
            lapViewModel.RefreshSectors();
        }

        IdealLapViewModel?.RefreshSectors();
        WholeSessionViewModel?.RefreshSectors();
        OnPropertyChanged(nameof(LapViewModels));
        OnPropertyChanged(nameof(IdealLapViewModel));
        OnPropertyChanged(nameof(WholeSessionViewModel));
    }
}
