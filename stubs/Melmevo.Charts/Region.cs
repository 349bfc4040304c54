// Plain stand-in written for this project: a shaded band of the chart between two X values.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Melmevo.Charts;

public class Region : INotifyPropertyChanged
{
    private string text;
    private double startValue;
    private double endValue;
    private Color color;
    private double opacity;

    public Region(string regionKey, string text, double startValue, double endValue, Color color, double opacity)
    {
        RegionKey = regionKey;
        this.text = text;
        this.startValue = startValue;
        this.endValue = endValue;
        this.color = color;
        this.opacity = opacity;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string RegionKey { get; }

    public string Text { get => text; set => Set(ref text, value); }

    public double StartValue { get => startValue; set => Set(ref startValue, value); }

    public double EndValue { get => endValue; set => Set(ref endValue, value); }

    public Color Color { get => color; set => Set(ref color, value); }

    /// <summary>0 (clear) to 1 (solid).</summary>
    public double Opacity { get => opacity; set => Set(ref opacity, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>The collection of chart regions.</summary>
public class ObservableRangeCollection<T> : ObservableCollection<T>
{
}
