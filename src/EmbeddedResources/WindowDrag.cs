/*
 * Makes a WPF window maximize to the nearest monitor's work area rather than the full monitor, and
 * moves the window by hand while the mouse is dragged. HookWindow adds a message hook that answers
 * WM_GETMINMAXINFO. The drag uses a fixed call order: BeginDrag records the mouse and window
 * position, Drag is called for each mouse move, and EndDrag stops it. The drag state is held in
 * static fields, so only one drag can be tracked at a time across all windows.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace EmbeddedResources;

/// <summary>
/// Keeps a maximized window inside the monitor's work area and moves the window
/// while the user drags it, restoring it first when it is maximized.
/// </summary>
internal static class WindowDrag
{
    private const uint MonitorDefaultToNearest = 0x02;
    private const int WM_GETMINMAXINFO = 0x0024;

    private static bool _dragging;
    private static double _dragMouseX;
    private static double _dragMouseY;
    private static double _dragLeft;
    private static double _dragTop;

    [DllImport("user32")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    [DllImport("user32")]
    private static extern bool ReleaseCapture();

    [DllImport("user32")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    internal static void HookWindow(Window w)
    {
        // If no HwndSource is found for the handle, the null check means no hook is added and
        // maximizing uses the system defaults.
        var src = HwndSource.FromHwnd(new WindowInteropHelper(w).Handle);
        src?.AddHook(WndProc);
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_GETMINMAXINFO)
        {
            // cbSize must be set before GetMonitorInfo is called; the structure is marshalled and
            // its size tells the API which layout to fill.
            var monitor = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(MonitorFromWindow(hwnd, MonitorDefaultToNearest), ref monitor))
            {
                var mmi = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                // MaxPosition is relative to the monitor's origin. For example, a 48-pixel taskbar
                // on the left gives rcWork.Left 48 and rcMonitor.Left 0, so the maximized window
                // starts at X 48.
                mmi.MaxPosition = new Point { X = monitor.rcWork.Left - monitor.rcMonitor.Left, Y = monitor.rcWork.Top - monitor.rcMonitor.Top };
                mmi.MaxSize = new Point { X = monitor.rcWork.Right - monitor.rcWork.Left, Y = monitor.rcWork.Bottom - monitor.rcWork.Top };
                Marshal.StructureToPtr(mmi, lParam, false);
                // The hook marks the message handled only when monitor info was obtained;
                // otherwise default processing sizes the window.
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    internal static void BeginDrag(Window w, double mouseX, double mouseY)
    {
        // No movement happens yet. This only anchors later deltas to the press point and the
        // window's current Left and Top.
        _dragging = true;
        _dragMouseX = mouseX;
        _dragMouseY = mouseY;
        _dragLeft = w.Left;
        _dragTop = w.Top;
    }

    /// <summary>
    /// Moves the window with the mouse once it has travelled a few pixels. A maximized window is
    /// restored first, centered horizontally on the cursor with its top edge just above it.
    /// </summary>
    internal static void Drag(Window w, double mouseX, double mouseY)
    {
        // The threshold uses the sum of the horizontal and vertical travel. A 1-pixel move in both
        // directions sums to 2 and is ignored, while 2 and 1 sum to 3 and start the move.
        if (!_dragging || Math.Abs(mouseX - _dragMouseX) + Math.Abs(mouseY - _dragMouseY) < 3)
            return;

        var dpi = VisualTreeHelper.GetDpi(w);
        if (w.WindowState == WindowState.Maximized)
        {
            w.WindowState = WindowState.Normal;
            // Mouse coordinates are divided by the DPI scale to get window units. At scale 1.5
            // with mouseX 900 and Width 800, Left becomes 600 - 400 = 200.
            _dragLeft = mouseX / dpi.DpiScaleX - w.Width / 2.0;
            _dragTop = mouseY / dpi.DpiScaleY - 24;

            // Re-anchoring to the current mouse makes the next delta zero, so the restored window
            // appears at the computed spot instead of jumping by the travel so far.
            _dragMouseX = mouseX;
            _dragMouseY = mouseY;
        }
        // At scale 1.25, a 50-pixel mouse move shifts the window by 40 units.
        w.Left = _dragLeft + (mouseX - _dragMouseX) / dpi.DpiScaleX;
        w.Top = _dragTop + (mouseY - _dragMouseY) / dpi.DpiScaleY;
    }

    internal static void EndDrag()
    {
        _dragging = false;
    }

    private struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The field order and types must match the native MONITORINFO layout, because GetMonitorInfo
    /// fills this structure by reference.
    /// </summary>
    private struct MonitorInfo
    {
        public int cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public uint dwFlags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The field order must match MINMAXINFO, because the structure is read from and written back
    /// to the message's lParam.
    /// </summary>
    private struct MinMaxInfo
    {
        public Point Reserved;
        public Point MaxSize;
        public Point MaxPosition;
        public Point MinTrackSize;
        public Point MaxTrackSize;
    }
}
