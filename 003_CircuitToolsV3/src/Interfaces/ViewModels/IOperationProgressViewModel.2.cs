/*
 * Declares the bindable state of a progress indicator: range and value, colour, message, step
 * counts, visibility and an initialised flag.
 */
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IOperationProgressViewModel
    {
        double Maximum { get; set; }
        double Minimum { get; set; }
        double Value { get; set; }
        Brush Colour { get; set; }
        string Message { get; set; }
        int TotalSteps { get; set; }
        int CurrentStep { get; set; }
        Visibility Visibility { get; set; }
        bool Initialized { get; set; }
    }
}
