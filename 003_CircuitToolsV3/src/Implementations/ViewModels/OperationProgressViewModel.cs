/*
 * Holds the bindable state of a progress display, including its range, position, brush, message,
 * step counts, visibility and an initialized flag. Every setter goes through SetProperty, which
 * stores the value and raises a change notification only when it differs from the current one, so
 * bound views refresh without redundant updates.
 */
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.ViewModels;

/// <summary>
/// The view model for a progress bar that tracks and displays the current operation state.
/// </summary>
public class OperationProgressViewModel : ObservableObject, IOperationProgressViewModel
{
    /// <summary>
    /// The default range is 0 to 1000, and Value is not clamped here, so nothing in this class
    /// keeps it within that range.
    /// </summary>
    private double maximumBackingField = 1000;
    public double Maximum
    {
        get => maximumBackingField;
        set => SetProperty(ref maximumBackingField, value);
    }

    private double minimumBackingField = 0;
    public double Minimum
    {
        get => minimumBackingField;
        set => SetProperty(ref minimumBackingField, value);
    }

    private double valueBackingField;
    public double Value
    {
        get => valueBackingField;
        set => SetProperty(ref valueBackingField, value);
    }

    /// <summary>
    /// Has no initializer, so Colour is null until assigned.
    /// </summary>
    private Brush colourBackingField;
    public Brush Colour
    {
        get => colourBackingField;
        set => SetProperty(ref colourBackingField, value);
    }

    private string messageBackingField = string.Empty;
    public string Message
    {
        get => messageBackingField;
        set => SetProperty(ref messageBackingField, value);
    }

    private int totalStepsBackingField;
    public int TotalSteps
    {
        get => totalStepsBackingField;
        set => SetProperty(ref totalStepsBackingField, value);
    }

    /// <summary>
    /// CurrentStep and TotalSteps are not used here to compute Value.
    /// </summary>
    private int currentStepBackingField;
    public int CurrentStep
    {
        get => currentStepBackingField;
        set => SetProperty(ref currentStepBackingField, value);
    }

    /// <summary>
    /// Starts Hidden rather than Collapsed, so the bar keeps its layout space while invisible.
    /// </summary>
    private Visibility visibilityBackingField = Visibility.Hidden;
    public Visibility Visibility
    {
        get => visibilityBackingField;
        set => SetProperty(ref visibilityBackingField, value);
    }

    private bool initializedBackingField;
    public bool Initialized
    {
        get => initializedBackingField;
        set => SetProperty(ref initializedBackingField, value);
    }
}
