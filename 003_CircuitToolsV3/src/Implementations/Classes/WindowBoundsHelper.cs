/*
 * Moves a WPF window back inside its monitor's work area when too little of its title bar is
 * visible to drag. EnsureTitleBarReachable intersects a title-bar rectangle with the area from
 * GetWorkAreaForWindow, and clamps Left and Top if the overlap is too small. GetWorkAreaForWindow
 * reads the nearest monitor's work area through Win32 and converts device pixels to
 * device-independent units. It falls back to the primary work area whenever a step fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Helps keep a window's title bar reachable on the monitor it overlaps (e.g. when restored without saved position).
/// </summary>
public static class WindowBoundsHelper
{
  private const double MinReachableTitleBarWidth = 100.0;
  private const int MONITOR_DEFAULTTONEAREST = 2;

  /// <summary>
  /// Ensures at least part of the window's title bar lies within the work area so the user can drag and move it.
  /// Call on Loaded (when actual size is known).
  /// </summary>
  public static void EnsureTitleBarReachable(Window window)
  {
    // Zero size means layout has not run, so the title-bar rectangle would be meaningless.
    if (window.ActualWidth <= 0 || window.ActualHeight <= 0)
      return;

    double captionHeight = SystemParameters.CaptionHeight;
    if (captionHeight <= 0)
      captionHeight = 24; // reasonable default for standard caption height

    Rect titleBar = new(window.Left, window.Top, window.ActualWidth, captionHeight);
    Rect workArea = GetWorkAreaForWindow(window);
    Rect intersection = Rect.Intersect(titleBar, workArea);

    // Reachable means at least 100 units wide and half the caption height tall inside the work
    // area.
    if (!intersection.IsEmpty && intersection.Width >= MinReachableTitleBarWidth && intersection.Height >= captionHeight * 0.5)
      return; // Title bar already reachable on the monitor we're on

    // Title bar is off-screen (e.g. after restore with no saved position); move window into work area
    double left = Math.Max(workArea.Left, Math.Min(window.Left, workArea.Right - window.ActualWidth));
    // Both axes are clamped the same way: with a work area 0–1920 wide, width 800 and Left 2500,
    // Left becomes min(2500, 1120) = 1120. A window larger than the work area is aligned to its
    // left or top edge, because Max wins.
    double top = Math.Max(workArea.Top, Math.Min(window.Top, workArea.Bottom - window.ActualHeight));
    window.Top = top;
    window.Left = left;
  }

  /// <summary>
  /// Gets the work area (desktop minus taskbar) of the monitor the window is on, in device-independent units.
  /// Uses the window's composition transform for DPI awareness; otherwise uses the primary monitor's work area.
  /// </summary>
  public static Rect GetWorkAreaForWindow(Window window)
  {
    WindowInteropHelper helper = new(window);
    // No HWND exists before the window is shown.
    if (helper.Handle == IntPtr.Zero)
      return SystemParameters.WorkArea;

    IntPtr hMonitor = MonitorFromWindow(helper.Handle, MONITOR_DEFAULTTONEAREST);
    if (hMonitor == IntPtr.Zero)
      return SystemParameters.WorkArea;

    // Win32 requires cbSize to be set before GetMonitorInfo fills the struct.
    MONITORINFO info = new() { cbSize = Marshal.SizeOf<MONITORINFO>() };
    if (!GetMonitorInfo(hMonitor, ref info))
      return SystemParameters.WorkArea;

    // The monitor info is in device pixels; convert to device-independent units using the window's DPI.
    Matrix? transform = HwndSource.FromHwnd(helper.Handle)?.CompositionTarget?.TransformFromDevice;
    if (transform is null)
      return SystemParameters.WorkArea;

    // At 150% scaling, for example, a work area 2880 pixels wide becomes 1920 units.
    Matrix m = transform.Value;
    Point topLeft = m.Transform(new Point(info.rcWork.Left, info.rcWork.Top));
    Point bottomRight = m.Transform(new Point(info.rcWork.Right, info.rcWork.Bottom));
    return new Rect(topLeft, bottomRight);
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct RECT
  {
    public int Left, Top, Right, Bottom;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
  private struct MONITORINFO
  {
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
  }

  [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
  private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

  [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
  private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
}
