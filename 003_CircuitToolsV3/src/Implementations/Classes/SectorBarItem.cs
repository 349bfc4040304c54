/*
 * Observable item for a sector bar that holds an index, text, colour and size, and keeps
 * ScaledSize equal to Scale times Size. Both constructors are private, so instances come only from
 * Create, Copy or the shared Empty sentinel. Size can be set only during construction. Setting
 * Scale recomputes ScaledSize and raises change notifications for each of the two values that
 * changed.
 */
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Classes;

public class SectorBarItem : ObservableObject, ISectorBarItem
{
    private static readonly SectorBarItem emptyBackingField;

    static SectorBarItem()
    {
        // Empty is one shared instance, so a caller that changes its Index, Text, Scale or Colour
        // changes it for every user of Empty.
        emptyBackingField = new SectorBarItem(int.MaxValue, string.Empty, 1);
    }

    private SectorBarItem(int index, string text, double size)
    {
        Index = index;
        Text = text;
        Size = size;
    }

    /// <summary>
    /// Size is assigned before Scale, so ScaledSize is first Size times the default scale of 1 and
    /// then the final product. For example, size 4 and scale 0.5 give 2.
    /// </summary>
    private SectorBarItem(int index, string text, double size, double scale, Brush colour)
    {
        Index = index;
        Text = text;
        Size = size;
        Scale = scale;
        Colour = colour;
    }

    private int indexBackingField = int.MaxValue;
    private string textBackingField = String.Empty;
    private readonly double sizeBackingField = 1;
    private double scaleBackingField = 1;
    private double scaledSizeBackingField = 1;
    private Brush colourBackingField = Brushes.White;

    public int Index
    {
        get { return indexBackingField; }
        set { SetProperty<int>(ref indexBackingField, value); }
    }

    public string Text
    {
        get { return textBackingField; }
        set { SetProperty<string>(ref textBackingField, value); }
    }

    public double Size
    {
        get { return sizeBackingField; }
        private init
        {
            SetProperty<double>(ref sizeBackingField, value);
            UpdateScaledSize();
        }
    }

    public double Scale
    {
        get { return scaleBackingField; }
        set
        {
            SetProperty<double>(ref scaleBackingField, value);
            UpdateScaledSize();
        }
    }

    private void UpdateScaledSize()
    {
        ScaledSize = Scale * Size;
    }

    public double ScaledSize
    {
        get { return scaledSizeBackingField; }
        private set
        {
            // An infinite product, such as one from a Scale of double.PositiveInfinity, is stored
            // as 50 instead.
            if (double.IsInfinity(value))
            {
                value = 50;
            }
            SetProperty<double>(ref scaledSizeBackingField, value);
        }
    }

    public Brush Colour
    {
        get { return colourBackingField; }
        set { SetProperty<Brush>(ref colourBackingField, value); }
    }

    public static SectorBarItem Create(int index, string text, double size, double scale, Brush colour)
    {
        return new SectorBarItem(index, text, size, scale, colour);
    }

    public static SectorBarItem Empty { get => emptyBackingField; }

    /// <summary>
    /// The new item refers to the same Brush object as this one.
    /// </summary>
    public ISectorBarItem Copy()
    {
        return new SectorBarItem(
            Index,
            Text,
            Size,
            Scale,
            Colour
        );
    }

    public bool IsEmpty()
    {
        // Both conditions are needed. An item with index int.MaxValue but non-empty text does not
        // count as empty.
        return (Index == int.MaxValue) && String.IsNullOrEmpty(Text);
    }
}
