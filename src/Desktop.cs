using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace MimeNo
{
    /// <summary>What the snow can rest on: the windows on the screen and the taskbars.</summary>
    internal static class Desktop
    {
        private static readonly uint Self = (uint)Process.GetCurrentProcess().Id;

        /// <summary>The windows snow can rest on, front to back, as EnumWindows gives them. Our own are left out:
        /// the full-screen snow windows would otherwise hide every other window.</summary>
        public static List<WinInfo> Windows()
        {
            var list = new List<WinInfo>();
            try
            {
                Native.EnumWindows((h, _) => {
                    uint pid;
                    if (!Native.IsWindowVisible(h) || Native.IsIconic(h) || Native.Cloaked(h)) return true;
                    Native.GetWindowThreadProcessId(h, out pid);
                    if (pid == Self || Shell(Native.ClassOf(h))) return true;
                    Rectangle r = Native.FrameOf(h);
                    if (r.Width > 0 && r.Height > 0) list.Add(new WinInfo {Handle = h, Rect = r});
                    return true;
                }, IntPtr.Zero);
            }
            catch {}
            return list;
        }

        /// <summary>Every taskbar, on every monitor; World decides which one is its ground.</summary>
        public static List<Rectangle> Taskbars()
        {
            var list = new List<Rectangle>();
            try
            {
                Native.EnumWindows((h, _) => {
                    string c = Native.ClassOf(h);
                    if (c == "Shell_TrayWnd" || c == "Shell_SecondaryTrayWnd") list.Add(Native.FrameOf(h));
                    return true;
                }, IntPtr.Zero);
            }
            catch {}
            return list;
        }

        // The desktop and the taskbars are no windows to pile snow on.
        private static bool Shell(string cls)
        {
            return cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd";
        }
    }
}
