using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace MimeNo
{
    /// <summary>The Windows shell calls. Where one is missing (Mono on Linux) it throws, and the callers give the
    /// neutral answer instead: no windows, no taskbars, not full screen, scale 1, the frame painted by WinForms.</summary>
    internal static class Native
    {
        /// <summary>The shell's user notification state (QUNS_*) at the last look; 0 where the shell can't say.</summary>
        public static int LastNotificationState;

        // A window of ours over the desktop: per-pixel alpha, no taskbar button, never activated (TopMost keeps it
        // above the rest). The snow adds WS_EX_TRANSPARENT so clicks go through it; Santa doesn't, so he can be dragged.
        public const int LayeredExStyle = 0x80000 | 0x80 | 0x8000000;
        public const int ClickThrough = 0x20;

        /// <summary>True while a full-screen app, game or presentation runs (busy, D3D full screen, presentation mode).</summary>
        public static bool FullScreenAppRunning()
        {
            try
            {
                int s;
                if (SHQueryUserNotificationState(out s) != 0) return false;
                LastNotificationState = s;
                return s == 2 || s == 3 || s == 4;
            }
            catch { return false; }
        }

        /// <summary>The DPI scale of the monitor under the point, 1 at 96 dpi.</summary>
        public static float ScaleAt(Point p)
        {
            try
            {
                uint x, y;
                if (GetDpiForMonitor(MonitorFromPoint(p, 2), 0, out x, out y) == 0 && x > 0) return x / 96f;
            }
            catch {}
            return 1f;
        }

        /// <summary>Puts the frame on the screen at that place with its own alpha, so the desktop shows through.
        /// False where UpdateLayeredWindow is missing: the caller paints the frame instead.</summary>
        public static bool Present(IntPtr hwnd, Bitmap frame, Point at)
        {
            IntPtr screen = IntPtr.Zero, mem = IntPtr.Zero, bmp = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                screen = GetDC(IntPtr.Zero);
                mem = CreateCompatibleDC(screen);
                bmp = frame.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(mem, bmp);
                var size = frame.Size;
                var src = Point.Empty;
                var blend = new Blend {Op = 0, Flags = 0, Alpha = 255, Format = 1};   // AC_SRC_OVER, AC_SRC_ALPHA
                UpdateLayeredWindow(hwnd, screen, ref at, ref size, mem, ref src, 0, ref blend, 2);
                return true;
            }
            catch { return false; }
            finally
            {
                try
                {
                    if (old != IntPtr.Zero) SelectObject(mem, old);
                    if (bmp != IntPtr.Zero) DeleteObject(bmp);
                    if (mem != IntPtr.Zero) DeleteDC(mem);
                    if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
                }
                catch {}
            }
        }

        /// <summary>Back on top of the other topmost windows, without taking the focus.</summary>
        public static void KeepOnTop(IntPtr hwnd)
        {
            try { SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x13); } catch {}   // HWND_TOPMOST; NOSIZE|NOMOVE|NOACTIVATE
        }

        public static string ClassOf(IntPtr h)
        {
            var sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        public static bool Cloaked(IntPtr h)
        {
            try { int c; return DwmGetWindowAttribute(h, 14, out c, 4) == 0 && c != 0; } catch { return false; }
        }

        /// <summary>The visible frame (without the invisible resize borders where DWM can say), else the window rect.</summary>
        public static Rectangle FrameOf(IntPtr h)
        {
            Rect r;
            try { if (DwmGetWindowAttribute(h, 9, out r, 16) == 0) return r.ToRectangle(); } catch {}
            return GetWindowRect(h, out r) ? r.ToRectangle() : Rectangle.Empty;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left, Top, Right, Bottom;
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Blend { public byte Op, Flags, Alpha, Format; }

        public delegate bool EnumWindowsProc(IntPtr h, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder name, int max);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out Rect r);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out Rect r, int size);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
        [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(Point p, int flags);
        [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hgt, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref Point at, ref Size size, IntPtr src, ref Point srcAt, int key, ref Blend blend, int flags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    }
}
