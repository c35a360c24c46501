/*
 * Win32 interop for window sizing: the MINMAXINFO layout, the edge codes sent with WM_SIZING, and
 * user32 calls that find a window's monitor and read its details.
 */
using System;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.Win32.Interop
{
    public struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    /// <summary>
    /// These values match the window-edge codes that WM_SIZING passes in wParam.
    /// </summary>
    public enum SizingWindowSide : uint
    {
        Left = 1,
        Right = 2,
        Top = 3,
        TopLeft = 4,
        TopRight = 5,
        Bottom = 6,
        BottomLeft = 7,
        BottomRight = 8
    }

    public static class Win32Interop
    {
        public const int WM_GETMINMAXINFO = 36;
        /// <summary>
        /// With this flag, MonitorFromWindow returns the nearest monitor when the window touches
        /// none.
        /// </summary>
        public const int MONITOR_DEFAULTTONEAREST = 2;

        public const int WM_SIZING = 532; //532=>0x214
        [DllImport("user32")]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);
        [DllImport("user32")]
        public static extern IntPtr MonitorFromWindow(IntPtr handle, Int32 flags);
    }
}
