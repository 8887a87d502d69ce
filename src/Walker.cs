using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace MimeNo
{
    /// <summary>Santa on foot: a small see-through window of his own above the snow. He walks along the ledge he
    /// stands on and on into the next screen, falls when it goes, and can be dragged about and dropped.</summary>
    internal sealed class Walker : Form
    {
        public float FootX, FootY;                            // where his feet are, in virtual-screen coordinates
        private readonly ContextMenuStrip menu;
        private readonly Func<float, float, World> worldAt;
        private readonly float S;
        private readonly Bitmap[] right, left;                // two walking frames each way
        private readonly Bitmap frame;
        private readonly Font font;
        private bool layered = true;                          // as in Overlay
        private int dir = 1;
        private float fall;                                   // how fast he is falling, 0 while he stands
        private double t, sayUntil;
        private string saying;
        private bool dragging;
        private Point grab;                                   // where on him the mouse holds him

        public Walker(ContextMenuStrip menu, Func<float, float, World> worldAt, World start)
        {
            this.menu = menu;
            this.worldAt = worldAt;
            S = start.S;
            right = new[] {Art.Santa(1.2f*S, 0, true), Art.Santa(1.2f*S, 1, true)};
            left = new[] {Art.Santa(1.2f*S, 0, false), Art.Santa(1.2f*S, 1, false)};
            font = new Font("Segoe UI", 12*S, GraphicsUnit.Pixel);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size((int)(220*S), (int)(110*S));      // room above him for the speech bubble
            frame = Art.NewBitmap(Width, Height);
            FootX = start.Bounds.Left + start.Bounds.Width/3f;
            FootY = start.GroundY;
            Place();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= Native.LayeredExStyle; return cp; }
        }

        /// <summary>Walking on: shown, and a step further. Off: hidden, and he stays where he is.</summary>
        public void Update(float dt, bool walking)
        {
            if (!walking) {if (Visible) Hide(); return;}
            if (!Visible) Show();
            t += dt;
            if (!dragging) Step(dt);
            Draw();
        }

        public void Say(string text, double seconds)
        {
            saying = text;
            sayUntil = t + seconds;
        }

        public void KeepOnTop() { if (layered) Native.KeepOnTop(Handle); }   // Mono's user32 stand-in only logs the call

        private void Step(float dt)
        {
            // The screen under him, asked afresh each step: the worlds are made anew when the display changes.
            World world = worldAt(FootX, FootY - 1);
            World.Ledge on = LedgeBelow(world);
            if (on == null)                                   // below everything (the taskbar came up, or he was dropped off the edge): back on the ground
            {
                FootX = Math.Max(world.Bounds.Left, Math.Min(world.Bounds.Right - 1, FootX));
                FootY = world.GroundY;
                fall = 0;
                return;
            }
            if (on.Y > FootY + 1)                             // his ledge has gone or moved: he falls to the next one below
            {
                fall += 900*S*dt;
                FootY = Math.Min(on.Y, FootY + fall*dt);
                if (FootY >= on.Y) fall = 0;
                return;
            }
            FootY = on.Y;
            float x = FootX + dir*40*S*dt;
            foreach ((int a, int b) in on.Visible)
                if (FootX >= a && FootX < b && x >= a && x < b) {FootX = x; return;}
            // At the end of what can be seen of his ledge he turns round, unless it is the screen's edge and
            // another screen goes on from there.
            if (!world.Bounds.Contains((int)x, (int)FootY - 1) && worldAt(x, FootY - 1).Bounds.Contains((int)x, (int)FootY - 1)) FootX = x;
            else dir = -dir;
        }

        // The nearest ledge at or under his feet, where it can be seen.
        private World.Ledge LedgeBelow(World world)
        {
            World.Ledge best = null;
            foreach (World.Ledge l in world.Ledges)
            {
                if (l.Y < FootY - 1 || (best != null && l.Y >= best.Y)) continue;
                foreach ((int a, int b) in l.Visible) if (FootX >= a && FootX < b) {best = l; break;}
            }
            return best;
        }

        private void Place()
        {
            var at = new Point((int)FootX - Width/2, (int)FootY - Height);
            if (Location != at) Location = at;
        }

        private void Draw()
        {
            Place();
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Color.Transparent);
                Bitmap img = (dir > 0 ? right : left)[fall == 0 && !dragging ? (int)(t/0.25) % 2 : 0];
                int top = Height - img.Height;
                g.DrawImageUnscaled(img, (Width - img.Width)/2, top);
                if (saying != null && t < sayUntil)
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;   // ClearType can't be blended onto the desktop
                    SizeF sz = g.MeasureString(saying, font);
                    var box = new RectangleF((Width - sz.Width)/2 - 6*S, top - sz.Height - 14*S, sz.Width + 12*S, sz.Height + 8*S);
                    using (var fill = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
                    using (var ink = new SolidBrush(Color.FromArgb(40, 30, 30)))
                    {
                        g.FillRectangle(fill, box);
                        g.FillPolygon(fill, new[] {new PointF(Width/2f - 5*S, box.Bottom), new PointF(Width/2f + 5*S, box.Bottom), new PointF(Width/2f, box.Bottom + 6*S)});
                        g.DrawString(saying, font, ink, box.X + 6*S, box.Y + 4*S);
                    }
                }
            }
            if (!(layered = layered && Native.Present(Handle, frame, Location))) Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!layered) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) {dragging = true; grab = e.Location;}
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            FootX += e.X - grab.X;
            FootY += e.Y - grab.Y;
            Place();
        }

        // Let go, he falls onto the ledge below him on the screen he was dropped over. A right click opens the tray menu.
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && dragging) {dragging = false; fall = 0;}
            else if (e.Button == MouseButtons.Right) menu.Show(PointToScreen(e.Location));
        }
    }
}
