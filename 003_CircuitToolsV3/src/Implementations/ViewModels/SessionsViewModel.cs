/*
 * All loaded sessions for the sessions and laps pane, with the reference and ideal laps, the
 * summary rows, the current sector and lap, the sort order and the session mode. SessionService
 * fills the collections; the message handlers ask for refreshes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.ViewModels;

public class SessionsViewModel : ObservableObject, ISessionsViewModel
{
    private bool referenceLapAlwaysFastestBackingField = true;
    public bool ReferenceLapAlwaysFastest { get => referenceLapAlwaysFastestBackingField; set => SetProperty(ref referenceLapAlwaysFastestBackingField, value); }

    public ObservableCollection<ISessionViewModel> SessionViewModels { get; } = new ObservableCollection<ISessionViewModel>();

    private ILapViewModel referenceLapViewModelBackingField;
    public ILapViewModel ReferenceLapViewModel { get => referenceLapViewModelBackingField; set => SetProperty(ref referenceLapViewModelBackingField, value); }

    private ILapViewModel idealLapViewModelBackingField;
    public ILapViewModel IdealLapViewModel { get => idealLapViewModelBackingField; set => SetProperty(ref idealLapViewModelBackingField, value); }

    public ObservableCollection<ILapViewModel> SummaryLapViewModels { get; } = new ObservableCollection<ILapViewModel>();

    private int currentSectorBackingField;
    public int CurrentSector { get => currentSectorBackingField; set => SetProperty(ref currentSectorBackingField, value); }

    private int currentLapBackingField;
    public int CurrentLap { get => currentLapBackingField; set => SetProperty(ref currentLapBackingField, value); }

    private SortDescriptionCollection sessionSortDescriptionsBackingField = new SortDescriptionCollection();
    public SortDescriptionCollection SessionSortDescriptions { get => sessionSortDescriptionsBackingField; set => SetProperty(ref sessionSortDescriptionsBackingField, value); }

    private SessionMode sessionModeBackingField;
    public SessionMode SessionMode { get => sessionModeBackingField; set => SetProperty(ref sessionModeBackingField, value); }

    /// <summary>
    /// Refreshes every session's laps and the summary rows, then the reference and ideal entries.
    /// </summary>
    public void RefreshSessionsAndLaps()
    {
        foreach (var sessionViewModel in SessionViewModels)
        {
            sessionViewModel.RefreshLaps();
        }

        foreach (var lapViewModel in SummaryLapViewModels)
        {
            lapViewModel.RefreshSectors();
        }

        OnPropertyChanged(nameof(SessionViewModels));
        OnPropertyChanged(nameof(SummaryLapViewModels));
        OnPropertyChanged(nameof(ReferenceLapViewModel));
        OnPropertyChanged(nameof(IdealLapViewModel));
    }

    public void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);
}
