using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MimeNo
{
    /// <summary>One screen's snow window: borderless over exactly World.Bounds, topmost, see-through and
    /// click-through, never in the taskbar and never taking the focus.</summary>
    internal sealed class Overlay : Form
    {
        public readonly World World;
        public long ClearTicks, DrawTicks, PresentTicks;      // Stopwatch ticks per step, summed until the log reads them
        private readonly Bitmap frame;
        private bool layered = true;                          // false once UpdateLayeredWindow turns out missing (Mono): then the frame is painted

        public Overlay(World world)
        {
            World = world;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = world.Bounds;
            BackColor = Color.Black;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            frame = Art.NewBitmap(world.Bounds.Width, world.Bounds.Height);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= Native.LayeredExStyle | Native.ClickThrough; return cp; }
        }

        /// <summary>Draws the world and puts it on the screen. Not wanted (locked, a full-screen app, or nothing left
        /// to draw), the overlay is hidden and costs nothing until it is wanted again.</summary>
        public void Render(bool wantPresent, Settings st)
        {
            if (!wantPresent) {if (Visible) Hide(); return;}
            if (!Visible) Show();
            long t0 = Stopwatch.GetTimestamp();
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Color.Transparent);
                long t1 = Stopwatch.GetTimestamp();
                ClearTicks += t1 - t0;
                World.Draw(g, st);
                t0 = Stopwatch.GetTimestamp();
                DrawTicks += t0 - t1;
            }
            if (!(layered = layered && Native.Present(Handle, frame, World.Bounds.Location))) {Invalidate(); Update();}
            PresentTicks += Stopwatch.GetTimestamp() - t0;
        }

        public void KeepOnTop() { if (layered) Native.KeepOnTop(Handle); }   // Mono's user32 stand-in only logs the call

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!layered) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {World.Dispose(); frame.Dispose();}
            base.Dispose(disposing);
        }
    }
}
