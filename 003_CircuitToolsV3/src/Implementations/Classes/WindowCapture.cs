/*
 * Captures the on-screen pixels of a WPF element as a GDI+ Bitmap. CaptureElementAsync runs the
 * work on the UI dispatcher, gets the host window's handle and picks a capture method. The
 * element's bounds come from GetElementPixelBounds in device pixels and are shrunk by edgeFeather
 * on every side. The direct path renders the client area with PrintWindow and crops it, falling
 * back to BitBlt from the window DC. The bring-to-front path first restores and activates the
 * window, then puts the previous foreground window back. AreEqual compares two bitmaps byte by
 * byte.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Drawing.Imaging;

namespace CircuitToolsV3.Implementations.Classes
{
	internal static class WindowCapture
	{
		private static readonly IntPtr HWND_TOP = new IntPtr(0);
		private const int SRCCOPY = 0x00CC0020;
		private const int PW_CLIENTONLY = 0x1;
		private const int PW_RENDERFULLCONTENT = 0x2;
		private const uint SWP_NOSIZE = 0x0001;
		private const uint SWP_NOMOVE = 0x0002;
		private const uint SWP_SHOWWINDOW = 0x0040;
		private const int SW_RESTORE = 9;

		[DllImport("user32.dll")]
		private static extern IntPtr GetDC(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);

		[DllImport("gdi32.dll")]
		private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hGDIObj);

		[DllImport("gdi32.dll")]
		private static extern bool BitBlt(IntPtr hDestDC, int x, int y, int nWidth, int nHeight,
			IntPtr hSrcDC, int xSrc, int ySrc, int dwRop);

		[DllImport("gdi32.dll")]
		private static extern bool DeleteDC(IntPtr hDC);

		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		[DllImport("user32.dll")]
		private static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

		[DllImport("user32.dll")]
		private static extern bool GetClientRect(IntPtr hWnd, ref RECT rect);

		[DllImport("user32.dll")]
		private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int nFlags);

		[DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
			int X, int Y, int cx, int cy, uint uFlags);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool BringWindowToTop(IntPtr hWnd);

		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		public enum CaptureMethod
		{
			DirectWindow,
			BringToFrontThenCapture
		}

		/// <summary>
		/// Converts the element's origin and size from device-independent units to device pixels
		/// using the window's device transform, truncating each value. For example, an element at
		/// (100,50) sized 200x80 at a scale of 1.5 gives x 150, y 75, width 300 and height 120.
		/// </summary>
		public static (int X, int Y, int Width, int Height, double DpiX, double DpiY)? GetElementPixelBounds(FrameworkElement element)
		{
			var window = Window.GetWindow(element);
			if (window == null) return null;

			var generalTransform = element.TransformToAncestor(window);
			var point = generalTransform?.Transform(new System.Windows.Point(0, 0));
			if (point == null) return null;

			var source = PresentationSource.FromVisual(window);
			// If there is no presentation source, a factor of 1.0 is used, which leaves values
			// unscaled.
			double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
			double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

			int width = (int)(element.ActualWidth * dpiX);
			int height = (int)(element.ActualHeight * dpiY);
			int x = (int)(point.Value.X * dpiX);
			int y = (int)(point.Value.Y * dpiY);

			return (x, y, width, height, dpiX, dpiY);
		}

		private static Bitmap? CaptureDirectly(FrameworkElement element, IntPtr windowHandle, int edgeFeather)
		{
			if (element is null)
				return null;

			var bounds = GetElementPixelBounds(element);
			if (bounds is null)
				return null;

			// Apply edge feathering (crop from edges)
			int x = bounds.Value.X + edgeFeather;
			int y = bounds.Value.Y + edgeFeather;
			// Feathering trims edgeFeather pixels from each side. For example, bounds
			// (150,75,300,120) with a feather of 10 become (160,85,280,100), and a feather of 60
			// on a 120-pixel height leaves 0, which returns null.
			int width = bounds.Value.Width - (edgeFeather * 2);
			int height = bounds.Value.Height - (edgeFeather * 2);

			// Validate feathered dimensions
			if (width <= 0 || height <= 0)
			{
				return null;
			}

			// PrintWindow is tried first, and BitBlt is used only if PrintWindow returns null.
			var resultPrintWindow = CapturePrintPrintWindow(windowHandle, x, y, width, height);
			if (resultPrintWindow is not null)
			{
				return resultPrintWindow;
			}

			return CaptureUsingBitBlt(windowHandle, x, y, width, height);
		}

		/// <summary>
		/// Method 2: Bring window to foreground then capture
		/// </summary>
		private static Bitmap? CaptureWithBringToFront(FrameworkElement element, IntPtr windowHandle, int edgeFeather)
		{
			// Store original state
			IntPtr originalForeground = GetForegroundWindow();
			// Recorded before any change so the window's state can be restored afterwards.
			bool wasMinimized = IsIconic(windowHandle);

			try
			{
				// Restore if minimized
				if (wasMinimized)
				{
					ShowWindow(windowHandle, SW_RESTORE);
				}

				// Bring to front and make it the foreground window
				BringWindowToTop(windowHandle);
				// BringWindowToTop raises the window in the z-order, and SetForegroundWindow then
				// activates it.
				SetForegroundWindow(windowHandle);

				// Small delay to ensure window is fully rendered
				Thread.Sleep(100);

				// The 100 ms sleep runs on the calling thread, which is the UI dispatcher when
				// reached through CaptureElementAsync. A window restored from minimized is not
				// minimized again afterwards.
				return CaptureDirectly(element, windowHandle, edgeFeather);
			}
			finally
			{
				// Restore original foreground window
				if (originalForeground != IntPtr.Zero && originalForeground != windowHandle)
				{
					// This runs even when the capture throws. It is skipped when nothing was in
					// the foreground or the captured window already was.
					SetForegroundWindow(originalForeground);
				}
			}
		}

		/// <summary>
		/// Captures using PrintWindow API (works even for obscured windows)
		/// </summary>
		private static Bitmap? CapturePrintPrintWindow(IntPtr windowHandle, int x, int y, int width, int height)
		{
			try
			{
				RECT windowRect = new RECT();
				// If the call fails, the rect keeps its zero values and the size check below
				// returns null.
				GetClientRect(windowHandle, ref windowRect);

				int windowWidth = windowRect.Right - windowRect.Left;
				int windowHeight = windowRect.Bottom - windowRect.Top;

				if (windowWidth <= 0 || windowHeight <= 0)
					return null;

				// Create full window bitmap
				using Bitmap fullBitmap = new Bitmap(windowWidth, windowHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

				using (Graphics graphics = Graphics.FromImage(fullBitmap))
				{
					IntPtr dcScreen = graphics.GetHdc();
					try
					{
						// Renders only the client area into the bitmap's DC, with full content
						// rendering requested.
						bool success = PrintWindow(windowHandle, dcScreen, PW_CLIENTONLY | PW_RENDERFULLCONTENT);

						if (!success)
							return null;

						graphics.ReleaseHdc(dcScreen);
					}
					catch
					{
						graphics.ReleaseHdc(dcScreen);
						return null;
					}
					finally
					{
						graphics.Dispose();
					}
				}

				// Extract the sub-region
				if (x + width > windowWidth)
					width = windowWidth - x;
				if (y + height > windowHeight)
					height = windowHeight - y;
				// The region is clamped to the client area. For example, in an 800x600 client
				// area, x 700 with width 200 becomes width 100, and x -20 with width 100 becomes x
				// 0 with width 80.
				if (x < 0)
				{
					width += x;
					x = 0;
				}
				if (y < 0)
				{
					height += y;
					y = 0;
				}

				// The region lies wholly outside the client area.
				if (width <= 0 || height <= 0)
				{
					fullBitmap?.Dispose();
					return null;
				}

				// The caller owns the returned cropped bitmap.
				Bitmap croppedBitmap = new Bitmap(width, height);
				using (Graphics g = Graphics.FromImage(croppedBitmap))
				{
					// Copies the source rectangle pixel for pixel to the top-left corner of the
					// cropped bitmap.
					g.DrawImage(
						fullBitmap,
						0, 0,
						new Rectangle(x, y, width, height),
						GraphicsUnit.Pixel
					);
				}

				fullBitmap.Dispose();
				return croppedBitmap;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Captures using BitBlt (requires window to be visible)
		/// </summary>
		private static Bitmap? CaptureUsingBitBlt(IntPtr windowHandle, int x, int y, int width, int height)
		{
			// The window DC uses client coordinates, so x and y are read relative to the client
			// area.
			IntPtr hdcWindow = GetDC(windowHandle);
			IntPtr hdcMemDc = CreateCompatibleDC(hdcWindow);
			IntPtr hBitmap = CreateCompatibleBitmap(hdcWindow, width, height);
			IntPtr hOld = SelectObject(hdcMemDc, hBitmap);

			try
			{
				bool success = BitBlt(hdcMemDc, 0, 0, width, height, hdcWindow, x, y, SRCCOPY);

				// The finally block still frees every GDI object on this path.
				if (!success)
					return null;

				// Convert to Bitmap
				Image image = Image.FromHbitmap(hBitmap);
				// The HBITMAP is turned into a managed image, wrapped as a new Bitmap for the
				// caller, and the intermediate image is disposed.
				Bitmap bmp = new Bitmap(image);
				image.Dispose();
				return bmp;
			}
			finally
			{
				// The old object is selected back into the memory DC before the bitmap is deleted,
				// because a bitmap still selected into a DC cannot be deleted.
				SelectObject(hdcMemDc, hOld);
				DeleteObject(hBitmap);
				DeleteDC(hdcMemDc);
				ReleaseDC(windowHandle, hdcWindow);
			}
		}

		/// <summary>
		/// Asynchronously captures the FrameworkElement as a Bitmap.
		/// </summary>
		public static async Task<Bitmap?> CaptureElementAsync(FrameworkElement element, int edgeFeather = 10, CaptureMethod method = CaptureMethod.DirectWindow)
		{
			// Marshal back to UI thread to capture the element
			return await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				// Everything inside this lambda runs synchronously on the UI thread, because WPF
				// elements and their windows can only be read there.
				if (element == null)
					return null;

				var window = Window.GetWindow(element);
				if (window == null)
					return null;

				var helper = new WindowInteropHelper(window);
				IntPtr windowHandle = helper.Handle;

				switch (method)
				{
					case CaptureMethod.DirectWindow:
						try
						{
							// Exceptions are turned into null only on this path. Exceptions from
							// the bring-to-front path reach the awaiting caller.
							return CaptureDirectly(element, windowHandle, edgeFeather);
						}
						catch (Exception)
						{
							return null;
						}
					case CaptureMethod.BringToFrontThenCapture:
						return CaptureWithBringToFront(element, windowHandle, edgeFeather);
					// An undefined CaptureMethod value gives null.
					default:
						return null;
				}
			});
		}

		/// <summary>
		/// Two nulls are equal, and a single null is not. Bitmaps of different sizes are unequal.
		/// Otherwise each bitmap is locked in its own pixel format and the raw bytes, including row
		/// padding, are compared.
		/// </summary>
		public static bool AreEqual(Bitmap? bitmap1, Bitmap? bitmap2)
		{
			if (bitmap1 == null && bitmap2 == null)
				return true;
			if (bitmap1 == null || bitmap2 == null)
				return false;
			if (bitmap1.Width != bitmap2.Width || bitmap1.Height != bitmap2.Height)
				return false;

			BitmapData? data1 = null;
			BitmapData? data2 = null;

			try
			{
				Rectangle rect = new Rectangle(0, 0, bitmap1.Width, bitmap1.Height);
				data1 = bitmap1.LockBits(rect, ImageLockMode.ReadOnly, bitmap1.PixelFormat);
				data2 = bitmap2.LockBits(rect, ImageLockMode.ReadOnly, bitmap2.PixelFormat);

				nint ptr1 = data1.Scan0;
				nint ptr2 = data2.Scan0;

				// Stride can be negative for bottom-up bitmaps, so its absolute value is used. For
				// example, 100x50 at 32 bits per pixel is 400 times 50, or 20000 bytes.
				int bytes1 = Math.Abs(data1.Stride) * bitmap1.Height;
				int bytes2 = Math.Abs(data2.Stride) * bitmap2.Height;

				// Formats with different bits per pixel give different byte counts, so those
				// bitmaps count as unequal even if they look the same.
				if (bytes1 != bytes2)
					return false;

				byte[] buffer1 = new byte[bytes1];
				byte[] buffer2 = new byte[bytes2];

				System.Runtime.InteropServices.Marshal.Copy(ptr1, buffer1, 0, bytes1);
				System.Runtime.InteropServices.Marshal.Copy(ptr2, buffer2, 0, bytes2);

				for (int i = 0; i < bytes1; i++)
				{
					if (buffer1[i] != buffer2[i])
						return false;
				}

				return true;
			}
			finally
			{
				// Each bitmap is unlocked only if it was locked, so when the second LockBits
				// throws, the first bitmap is still released.
				if (data1 != null)
					bitmap1.UnlockBits(data1);
				if (data2 != null)
					bitmap2.UnlockBits(data2);
			}

		}
	}
}
