/*
 * Written for this project: the shapes MapService registers with the map for its marker layers. The
 * map creates one for each marker position of a layer: a dot for each route sample of a lap, a
 * ring for a lap's cursor, bars across the track for the start/finish line (file or custom) and
 * split points, and a "P" badge for the pit entry (green) and pit exit (red).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CircuitToolsV3.Implementations.Controls
{
    /// <summary>A small dark dot on one recorded sample of a lap's route.</summary>
    public class MapRouteSampleMarker : Grid
    {
        public MapRouteSampleMarker()
        {
            Children.Add(new Ellipse { Width = 5, Height = 5, Fill = Brushes.DimGray });
        }
    }

    /// <summary>A ring with a white border at a lap's cursor position.</summary>
    public class MapCursor : Grid
    {
        public MapCursor()
        {
            Children.Add(new Ellipse { Width = 14, Height = 14, Fill = Brushes.Red, Stroke = Brushes.White, StrokeThickness = 2 });
        }
    }

    /// <summary>A black and white bar across the track at the file's start/finish line.</summary>
    public class MapStartFinishLine : StackPanel
    {
        public MapStartFinishLine()
        {
            Children.Add(new Rectangle { Width = 4, Height = 10, Fill = Brushes.Black });
            Children.Add(new Rectangle { Width = 4, Height = 10, Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 0.5 });
        }
    }

    /// <summary>An orange bar across the track at a start/finish line the user placed.</summary>
    public class MapCustomFinishStartLine : Grid
    {
        public MapCustomFinishStartLine()
        {
            Children.Add(new Rectangle { Width = 4, Height = 20, Fill = Brushes.DarkOrange, Stroke = Brushes.Black, StrokeThickness = 0.5 });
        }
    }

    /// <summary>A blue bar across the track at a split point.</summary>
    public class MapSplitPoint : Grid
    {
        public MapSplitPoint()
        {
            Children.Add(new Rectangle { Width = 3, Height = 16, Fill = Brushes.RoyalBlue });
        }
    }

    /// <summary>A "P" badge: green at the pit entry, red at the pit exit.</summary>
    public class MapPitIcon : Border
    {
        public MapPitIcon(bool isEntry)
        {
            Width = 16;
            Height = 16;
            CornerRadius = new CornerRadius(3);
            Background = isEntry ? Brushes.ForestGreen : Brushes.Firebrick;
            Child = new TextBlock
            {
                Text = "P",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
    }
}
