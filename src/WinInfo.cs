using System;
using System.Drawing;

namespace MimeNo
{
    /// <summary>One top-level window that snow can rest on.</summary>
    internal sealed class WinInfo
    {
        public IntPtr Handle;                                 // the key its snow pile is kept under
        public Rectangle Rect;                                // its frame, in virtual-screen coordinates
    }
}
