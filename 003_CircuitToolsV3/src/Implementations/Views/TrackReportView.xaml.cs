/*
 * Window code-behind that links a track report view model, fetched from the service helper, to
 * messenger-driven refreshes, printing, PDF export and callout editing. Registering with the weak
 * messenger routes the lap-refresh and lap-selection messages to the report service. That work
 * always runs on the UI dispatcher. Printing and PDF export share one capture step that renders
 * PrintRoot into a frozen bitmap on a temporary white background with black text, then scale the
 * bitmap to fit the page and centre it. A preview mouse handler commits an open callout edit when
 * a click lands outside that callout, and closing unregisters the window, writes corners and notes
 * back through services and clears the DataContext.
 */
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Melmevo.Utilities;
using System.IO;
using System.Diagnostics;
using CircuitToolsV3.Interfaces.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ActiproSoftware.Windows.Controls;

namespace CircuitToolsV3.Implementations.Views
{
    /// <summary>
    /// Interaction logic for TrackReportView.xaml
    /// </summary>
    public partial class TrackReportView : Window,
        IRecipient<RefreshAvailableLapsMessage>,
        IRecipient<PreventLapSelectionMessage>
    {
        private const string ExplorerExecutable = "explorer.exe";

        /// <summary>
        /// The two constants are joined in RevealInFileExplorer so Explorer opens the folder with
        /// the saved file selected; the quoted path follows the comma directly.
        /// </summary>
        private const string ExplorerSelectArgument = "/select,";

        public TrackReportView()
        {
            this.InitializeComponent();
            // The view model is set here rather than in XAML, so every handler below reads it back
            // through a pattern match on DataContext, which is null once closing has run.
            this.DataContext = IServiceHelper.GetService<ITrackReportViewModel>();
            Closing += this.OnClosing;
            // RegisterAll subscribes this window for both IRecipient interfaces; the weak
            // messenger does not keep the window alive, and OnClosing still unregisters it
            // explicitly.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        public void Receive(RefreshAvailableLapsMessage message)
        {
            // The refresh is queued on the dispatcher, and the DataContext check runs only when
            // that work executes, so work queued just before closing finds no view model and does
            // nothing.
            this.Dispatcher.InvokeAsync(() =>
            {
                if (this.DataContext is ITrackReportViewModel viewModel)
                {
                    IServiceHelper.GetService<ITrackReportService>().RefreshAvailableLaps(viewModel);
                }
            });
        }

        public void Receive(PreventLapSelectionMessage message)
        {
            // Only a false value triggers the settings refresh; a true value returns without
            // queuing any work.
            if (message.Value)
            {
                return;
            }

            this.Dispatcher.InvokeAsync(() =>
            {
                if (this.DataContext is ITrackReportViewModel viewModel)
                {
                    IServiceHelper.GetService<ITrackReportService>().RefreshAfterSettingsChanged(viewModel);
                }
            });
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.Close();
        }

        private void OnPrintClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.ShareButton.IsPopupOpen = false;
            var printDialog = new PrintDialog();
            // ShowDialog returns a nullable bool, and both cancel (false) and null end here before
            // anything is captured.
            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            var bitmap = this.CaptureReportBitmap();
            // A report with zero size yields no bitmap, so the dialog is accepted but nothing is
            // printed.
            if (bitmap is null)
            {
                return;
            }

            var drawingWidth = bitmap.PixelWidth;
            var drawingHeight = bitmap.PixelHeight;
            var pageWidth = printDialog.PrintableAreaWidth;
            var pageHeight = printDialog.PrintableAreaHeight;
            // A single uniform scale fits the printable area without distortion and can also
            // enlarge small captures. Example: 1200x800 pixels on a 768x1056 area gives min(0.64,
            // 1.32) = 0.64, so the image is 768x512 at offset (0, 272).
            var scale = Math.Min(pageWidth / drawingWidth, pageHeight / drawingHeight);
            var scaledWidth = drawingWidth * scale;
            var scaledHeight = drawingHeight * scale;
            var offsetX = (pageWidth - scaledWidth) / 2d;
            var offsetY = (pageHeight - scaledHeight) / 2d;

            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageWidth, pageHeight));
                drawingContext.DrawImage(bitmap, new Rect(offsetX, offsetY, scaledWidth, scaledHeight));
            }

            // A null Title falls back to an empty string, so the print job always gets a
            // description.
            printDialog.PrintVisual(drawingVisual, this.Title ?? string.Empty);
        }

        private void OnSavePdfClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.ShareButton.IsPopupOpen = false;
            var localizationService = LocalizationService.Instance;
            var saveFileDialog = new SaveFileDialog
            {
                Filter = $"{CircuitToolsV3.Properties.Resources.PdfDocument} (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = this.GetDefaultPdfFileName(),
                Title = localizationService["SavePdfDialogTitle"] ?? CircuitToolsV3.Properties.Resources.SavePdf,
            };
            // Cancelling the save dialog ends the export before any capture or file work.
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            var bitmap = this.CaptureReportBitmap();
            if (bitmap is null)
            {
                return;
            }

            // The bitmap is encoded to an in-memory PNG because XImage loads from a stream;
            // Position is rewound to 0 so the read starts at the PNG header.
            using var pngStream = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(pngStream);
            pngStream.Position = 0;

            using var document = new PdfDocument();
            var page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            page.Orientation = PdfSharp.PageOrientation.Landscape;

            using (var xGraphics = XGraphics.FromPdfPage(page))
            using (var xImage = XImage.FromStream(pngStream))
            {
                var pageWidth = page.Width.Point;
                var pageHeight = page.Height.Point;
                var drawingWidth = bitmap.PixelWidth;
                var drawingHeight = bitmap.PixelHeight;
                var drawingRatio = drawingWidth / (double)drawingHeight;
                var pageRatio = pageWidth / pageHeight;
                double targetWidth;
                double targetHeight;
                // The aspect ratios decide which side fills the page. Example: 1200x800 (ratio
                // 1.5) on a page of about 842x595 points (about 1.415) is wider, so it spans 842
                // wide and about 561 high, centred about 17 points down.
                if (drawingRatio > pageRatio)
                {
                    targetWidth = pageWidth;
                    targetHeight = pageWidth / drawingRatio;
                }
                else
                {
                    targetHeight = pageHeight;
                    targetWidth = pageHeight * drawingRatio;
                }

                var offsetX = (pageWidth - targetWidth) / 2d;
                var offsetY = (pageHeight - targetHeight) / 2d;
                xGraphics.DrawImage(xImage, offsetX, offsetY, targetWidth, targetHeight);
            }

            // The file is written before Explorer is asked to select it, so the selection targets
            // a file that exists.
            try
            {
                document.Save(saveFileDialog.FileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RLLogger.GetLogger().LogException(ex, false);
                return;
            }

            RevealInFileExplorer(saveFileDialog.FileName);
        }

        private static void RevealInFileExplorer(string filePath)
        {
            // A failure to launch Explorer is logged and swallowed, so the saved PDF is kept and
            // the click completes normally.
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = ExplorerExecutable,
                    Arguments = ExplorerSelectArgument + $"\"{filePath}\"",
                    UseShellExecute = true,
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        private RenderTargetBitmap? CaptureReportBitmap()
        {
            var root = this.PrintRoot;
            var width = root.ActualWidth;
            var height = root.ActualHeight;
            // A window with zero width or height returns null, and both callers then stop without
            // output.
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // Colours are forced to white and black for the capture whatever the live theme, and
            // finally restores them even if rendering throws. The first UpdateLayout applies the
            // change before rendering, and the one in finally refreshes the live view.
            var originalBackground = root.Background;
            var originalForeground = TextElement.GetForeground(root);
            root.Background = Brushes.White;
            TextElement.SetForeground(root, Brushes.Black);
            root.UpdateLayout();
            try
            {
                // Sizes are rounded up so fractional layout sizes are not clipped; at 96 DPI one
                // pixel equals one layout unit. Freeze makes the bitmap read-only for both
                // callers.
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(width),
                    (int)Math.Ceiling(height),
                    96,
                    96,
                    PixelFormats.Pbgra32);
                bitmap.Render(root);
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                root.Background = originalBackground;
                TextElement.SetForeground(root, originalForeground);
                root.UpdateLayout();
            }
        }

        private string GetDefaultPdfFileName()
        {
            // The session key with its directory and extension removed names the file, so a key of
            // run1.xyz gives run1.pdf. A missing view model, session or blank key gives the fixed
            // fallback name.
            if (this.DataContext is ITrackReportViewModel viewModel)
            {
                var session = viewModel.CurrentSession;
                if (session is not null && !string.IsNullOrWhiteSpace(session.Key))
                {
                    return Path.GetFileNameWithoutExtension(session.Key) + ".pdf";
                }
            }

            return "track-report.pdf";
        }

        private void OnMapPreviewMouseDownDismissCalloutEditor(object sender, MouseButtonEventArgs e)
        {
            // The handler acts only when a TextBox has keyboard focus inside a callout box and the
            // click lands outside that callout; any other click leaves editing alone.
            if (Keyboard.FocusedElement is not TextBox focusedTextBox)
            {
                return;
            }

            if (e.OriginalSource is not DependencyObject target)
            {
                return;
            }

            // The walk starts at the focused TextBox, not the click target, so the callout found
            // is the one being edited.
            var callout = FindAncestor<TrackReportCalloutBox>(focusedTextBox);
            if (callout is null)
            {
                return;
            }

            // A click on the callout's own text or controls must not commit the edit while the
            // user is still working in it.
            if (IsDescendantOf(callout, target))
            {
                return;
            }

            // The event is not marked handled, so the click still reaches its target after the
            // commit.
            callout.CommitEditIfActive();
        }

        /// <summary>
        /// The walk checks start itself first and then each visual parent, returning the first node
        /// of type T, or null for a null start or when it passes the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? start)
            where T : class
        {
            var current = start;
            while (current is not null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// The check returns true when target is the ancestor itself, because the comparison runs
        /// before the first step up.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject ancestor, DependencyObject target)
        {
            var current = target;
            while (current is not null)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }

                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        private void OnClosing(object? sender, EventArgs e)
        {
            // Unregistering comes first so no new refresh is queued; work already queued runs
            // later and finds DataContext null.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            this.ChannelSelectorButton.IsPopupOpen = false;
            this.ShareButton.IsPopupOpen = false;
            if (this.DataContext is ITrackReportViewModel viewModel)
            {
                var session = viewModel.CurrentSession;
                // Data is saved only for a session with a non-empty key, which also names the
                // circuit notes. Corners are committed into the session before its notes are
                // saved, and the map redraw is started last without await.
                if (session is not null && session.Key is { Length: > 0 })
                {
                    IServiceHelper.GetService<ITrackReportService>().CommitCornersToSession(session, viewModel.Corners);
                    IServiceHelper.GetService<IFileService>().SaveCircuitNotes(session.Key, session.CircuitNotes);
                    IServiceHelper.GetService<IMapService>().RedrawMapAsync(false);
                }
            }

            // Clearing DataContext detaches the view's bindings from the view model and makes
            // every later DataContext check in this class fail.
            this.DataContext = null;
        }
    }
}
