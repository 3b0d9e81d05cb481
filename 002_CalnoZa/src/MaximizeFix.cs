/*
 * Hooks the message loop of a WPF window to answer WM_GETMINMAXINFO. A maximized window then
 * covers the work area of its nearest monitor, and its MinWidth and MinHeight, converted to device
 * pixels, become the minimum tracking size. Hook does nothing unless the window already has an
 * HwndSource. Every hook installed by this class reads the same static window reference, which is
 * the one most recently passed to Hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CalnoZa
{
    internal static class MaximizeFix
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Choosing the nearest monitor yields a handle even when the window lies off every screen.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// WndProc reads this window's scale and minimum size.
        /// </summary>
        private static Window hooked;

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr h, ref MONITORINFO mi);

        public static void Hook(Window w)
        {
            hooked = w;
            HwndSource source = PresentationSource.FromVisual(w) as HwndSource;
            if (source != null) source.AddHook(WndProc);
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                // The structure is copied out of the buffer the system passes, edited, and then
                // written back below.
                MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
                MONITORINFO monitorInfo = default(MONITORINFO);
                // GetMonitorInfo requires cbSize to be set before the call.
                monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                bool haveMonitor = false;
                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref monitorInfo))
                {
                    haveMonitor = true;
                    // The maximized position is relative to the monitor's origin. For example, a
                    // 1920-wide monitor with a 48-pixel bar on the left gives x = 48 and a width
                    // of 1872.
                    info.ptMaxPosition.x = monitorInfo.rcWork.left - monitorInfo.rcMonitor.left;
                    info.ptMaxPosition.y = monitorInfo.rcWork.top - monitorInfo.rcMonitor.top;
                    info.ptMaxSize.x = monitorInfo.rcWork.right - monitorInfo.rcWork.left;
                    info.ptMaxSize.y = monitorInfo.rcWork.bottom - monitorInfo.rcWork.top;
                    info.ptMaxTrackSize.x = info.ptMaxSize.x + 16;
                    info.ptMaxTrackSize.y = info.ptMaxSize.y + 16;
                }
                // Any exception in this block is swallowed, so the monitor-based values set above
                // are still written back.
                try
                {
                    // TransformToDevice maps WPF units to pixels, so at 150% scaling M11 is 1.5. A
                    // non-positive entry leaves the factor at 1.
                    double scaleX = 1d;
                    double scaleY = 1d;
                    HwndSource source = PresentationSource.FromVisual(hooked) as HwndSource;
                    if (source != null && source.CompositionTarget != null)
                    {
                        Matrix m = source.CompositionTarget.TransformToDevice;
                        if (m.M11 > 0d) scaleX = m.M11;
                        if (m.M22 > 0d) scaleY = m.M22;
                    }
                    // For example, MinWidth 800 at a scale of 1.5 gives 1200 pixels, and this
                    // value replaces the system minimum only if it is larger.
                    if (hooked != null && hooked.MinWidth > 0d) info.ptMinTrackSize.x = Math.Max(info.ptMinTrackSize.x, (int)Math.Ceiling(hooked.MinWidth * scaleX));
                    if (hooked != null && hooked.MinHeight > 0d) info.ptMinTrackSize.y = Math.Max(info.ptMinTrackSize.y, (int)Math.Ceiling(hooked.MinHeight * scaleY));
                    // The minimum is clamped to the work-area size so it cannot exceed the
                    // maximized size.
                    if (haveMonitor && info.ptMinTrackSize.x > info.ptMaxSize.x) info.ptMinTrackSize.x = Math.Max(0, info.ptMaxSize.x);
                    if (haveMonitor && info.ptMinTrackSize.y > info.ptMaxSize.y) info.ptMinTrackSize.y = Math.Max(0, info.ptMaxSize.y);
                }
                catch
                {
                }
                Marshal.StructureToPtr(info, lParam, true);
                // Setting handled to true stops WPF's own handling of the message, so the edited
                // values are the ones that take effect.
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The fields follow the Win32 MINMAXINFO order, relying on the sequential layout that C#
        /// gives structs by default.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        private struct POINT
        {
            public int x;
            public int y;
        }

        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
