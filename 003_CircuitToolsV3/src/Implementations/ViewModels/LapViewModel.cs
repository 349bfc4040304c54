/*
 * Holds the display state of one lap (timing, sector lists, colours and flags) for bound views.
 * Changing the selection or the reference lap sends a message from the setter. Ideal and multi-lap
 * status are worked out from Key on first read and kept.
 */
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.ViewModels;

/// <summary>
/// The debugger shows the private DebugDisplay text instead of the type name.
/// </summary>
[DebuggerDisplay("{DebugDisplay}")]
public class LapViewModel : ObservableObject, ILapViewModel
{
    #region Fields

    /// <summary>
    /// Null means not yet computed; IsIdealLap fills it on first read.
    /// </summary>
    private bool? isIdealLapBackingField;
    private bool? isMultiLapBackingField;

    public int LapNumber { get; set; }

    private bool isSelectedBackingField;
    public bool IsSelected
    {
        get => isSelectedBackingField;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the same value
            // again sends no LapTimeEditMessage.
            if (SetProperty(ref isSelectedBackingField, value))
                IServiceHelper.Send(LapTimeEditMessage.Create(this));
        }
    }

    private bool isReferenceLapBackingField;
    public bool IsReferenceLap
    {
        get => isReferenceLapBackingField;
        set
        {
            // The message goes out only on a change to true; clearing the flag is silent.
            if (SetProperty(ref isReferenceLapBackingField, value) && value)
                IServiceHelper.Send(LapChangedMessage.Create(this));
        }
    }

    /// <summary>
    /// The result is stored on first read, so a Key assigned after that is not reflected; assign
    /// Key before anything reads this property.
    /// </summary>
    public bool IsIdealLap => isIdealLapBackingField ??= Key.EndsWithToken("|Ideal", StringComparison.InvariantCultureIgnoreCase);
    public bool IsMultiLap => isMultiLapBackingField ??= Key.EndsWithToken("|Multi", StringComparison.InvariantCultureIgnoreCase);

    private bool isFastestLapBackingField;
    public bool IsFastestLap { get => isFastestLapBackingField; set => SetProperty(ref isFastestLapBackingField, value); }

    private double durationBackingField;
    public double Duration { get => durationBackingField; set => SetProperty(ref durationBackingField, value); }

    private string displayNameBackingField = string.Empty;
    public string DisplayName { get => displayNameBackingField; set => SetProperty(ref displayNameBackingField, value); }

    /// <summary>
    /// Every instance starts with a new GUID in "N" format (32 hex digits, no hyphens), which the
    /// private init can replace during object initialisation.
    /// </summary>
    private readonly string idBackingField = Guid.NewGuid().ToString("N");
    public string Id { get => idBackingField; private init => SetProperty(ref idBackingField, value); }

    private string keyBackingField = string.Empty;
    public string Key { get => keyBackingField; set => SetProperty(ref keyBackingField, value); }

    private Color displayColourBackingField = Colors.Transparent;
    public Color DisplayColour
    {
        get => displayColourBackingField;
        set => SetProperty(ref displayColourBackingField, value);
    }

    private ObservableCollection<double> sectorTimesBackingField = [];

    public ObservableCollection<double> SectorTimes
    {
        get => sectorTimesBackingField;
        set => SetProperty(ref sectorTimesBackingField, value);
    }

    private ObservableCollection<double> sectorDeltasBackingField = [];

    public ObservableCollection<double> SectorDeltas
    {
        get => sectorDeltasBackingField;
        set => SetProperty(ref sectorDeltasBackingField, value);
    }

    private ObservableCollection<Color> sectorColoursBackingField = [];
    public ObservableCollection<Color> SectorColours
    {
        get => sectorColoursBackingField;
        set => SetProperty(ref sectorColoursBackingField, value);
    }

    private double deltaTimeBackingField = default;
    public double Delta { get => deltaTimeBackingField; set => SetProperty(ref deltaTimeBackingField, value); }

    private double vmaxBackingField = default;
    public double Vmax { get => vmaxBackingField; set => SetProperty(ref vmaxBackingField, value); }

    private bool isUnfinishedLapBackingField = false;
    public bool IsUnfinishedLap { get => isUnfinishedLapBackingField; set => SetProperty(ref isUnfinishedLapBackingField, value); }

    /// <summary>
    /// For example "Lap 3 92.457s 3 sectors, Id=…", with Duration at three decimals.
    /// </summary>
    private string DebugDisplay => $"{DisplayName} {Duration:F3}s {SectorTimes.Count} sectors, Id={Id}";

    private bool isHighlightedBackingField;
    public bool IsHighlighted { get => isHighlightedBackingField; set => SetProperty(ref isHighlightedBackingField, value); }

    #endregion Fields

    #region Methods

    /// <summary>
    /// Raises change notifications for six timing and sector properties without assigning them.
    /// This lets bindings re-read values that were altered in place, such as items inside the
    /// existing sector collections, which would not otherwise raise a change for the property
    /// itself.
    /// </summary>
    public void RefreshSectors()
    {
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(Delta));
        OnPropertyChanged(nameof(DisplayColour));
        OnPropertyChanged(nameof(SectorTimes));
        OnPropertyChanged(nameof(SectorDeltas));
        OnPropertyChanged(nameof(SectorColours));
    }

    #endregion Methods

    private bool hasCustomColourBackingField;
    public bool HasCustomColour { get => hasCustomColourBackingField; set => SetProperty(ref hasCustomColourBackingField, value); }
}
