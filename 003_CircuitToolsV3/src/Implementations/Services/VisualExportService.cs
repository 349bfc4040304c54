/*
 * Written for this project: the image export that MessageService.10.cs's ExportMenuStateMessage
 * handler calls (VisualExportService.Export). It saves the main window's graph pane, as shown, to a
 * PNG file the user picks.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CircuitToolsV3.Implementations.Services;

public static class VisualExportService
{
    public static void Export()
    {
        // A hidden or not yet laid out graph has no size, so there is nothing to save.
        if (Application.Current.MainWindow?.FindName("GraphPane") is not FrameworkElement graph || graph.ActualWidth < 1 || graph.ActualHeight < 1) return;
        var dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", DefaultExt = ".png" };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return;

        // The pane is drawn through a brush so its position in the window does not shift the image;
        // the bitmap has the screen's pixel density.
        DpiScale dpi = VisualTreeHelper.GetDpi(graph);
        var drawing = new DrawingVisual();
        using (DrawingContext context = drawing.RenderOpen())
        {
            context.DrawRectangle(new VisualBrush(graph), null, new Rect(0, 0, graph.ActualWidth, graph.ActualHeight));
        }
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(graph.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(graph.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(dialog.FileName);
        encoder.Save(stream);
    }
}
