/*
 * The Win32 calls that the pet windows and the desktop scan make: the layered-window update and
 * its device contexts, the z-order, the enumeration and geometry of top-level windows, and the
 * cursor position.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MakerFriends
{
    /// <summary>
    /// Every member maps one Win32 export or structure one to one, and the callers own the handles
    /// these return: a DC from GetDC goes back through ReleaseDC, one from CreateCompatibleDC
    /// through DeleteDC.
    /// </summary>
    internal static class Native
    {
        // extended window styles
        public const int LAYERED = 0x80000, TOOLWINDOW = 0x80, NOACTIVATE = 0x8000000;
        /// <summary>
        /// AC_SRC_ALPHA tells the blend to use each source pixel's own alpha, which Windows expects
        /// premultiplied into the colour channels.
        /// </summary>
        public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
        /// <summary>
        /// ULW_ALPHA makes UpdateLayeredWindow apply the BLENDFUNCTION and ignore crKey.
        /// </summary>
        public const int ULW_ALPHA = 2;
        /// <summary>
        /// Passed as the insert-after handle to SetWindowPos, -1 places the window above all
        /// non-topmost windows.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Combined, these flags make SetWindowPos change only the z-order, keeping position, size
        /// and focus.
        /// </summary>
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

        /// <summary>
        /// Sequential layout keeps the fields in the order and size the Win32 structures expect
        /// when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx, cy;
            public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            /// <summary>
            /// Right and Bottom lie just past the window, so a rectangle from 100 to 400 is 300
            /// wide.
            /// </summary>
            public int Width { get { return Right - Left; } }
            public int Height { get { return Bottom - Top; } }
        }

        /// <summary>
        /// Returning false from the callback ends the enumeration early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        /// <summary>
        /// SelectObject returns the object it replaced in the DC.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hDC, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hDC);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int flags);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        /// <summary>
        /// The W entry point returns a 32-bit value, which holds the style bits asked for with the
        /// index.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")] public static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// The two overloads differ only in the out type; size must be its byte count, 4 for int
        /// and 16 for RECT, and the result is an HRESULT, 0 on success.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out int value, int size);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT value, int size);
        /// <summary>
        /// CharSet.Unicode marshals the StringBuilder as UTF-16 to match the W entry point.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);

        // A window's class name, "" when it has none.
        public static string ClassOf(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            // The length passed counts the terminating null, so at most 255 characters come back.
            GetClassName(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
