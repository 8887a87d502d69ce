using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MimeNo
{
    // One per monitor. Holds the snowflakes, the snow piled on the taskbar and on windows, and the lights; the sleigh is
    // drawn on the primary display only, so it doesn't repeat across a multi-monitor setup.
    internal sealed class World : IDisposable
    {
        public readonly Rectangle Bounds;                     // virtual-screen coordinates
        public readonly float S;                              // per-monitor size factor (see Native.ScaleAt)
        public readonly bool Primary;
        private readonly float colW;                          // width of one column of snow
        private static readonly IntPtr GroundKey = new IntPtr(-1);
        private static readonly Color[] BulbColors = new[] { Color.FromArgb(255, 59, 59), Color.FromArgb(46, 204, 113), Color.FromArgb(255, 204, 51), Color.FromArgb(63, 167, 255) };

        // ---- snow ----
        private sealed class Flake
        {
            public float X, Y, R, Vy, Sway, Freq, Phase, A, Dx;
            public bool Land, Dead;
        }
        internal sealed class Pile                            // snow on one ledge
        {
            public Rectangle Owner;                           // the strip of the screen this ledge occupies
            public float[] H;                                 // height of the snow above the ledge, one value per column
            public bool Seen;
            public float Max;
            public Bitmap Img;
            public Rectangle ImgRect;
            public int ImgFrame = -1000;
            public int ImgY = int.MinValue;
        }
        public sealed class Ledge                             // a place snow can rest: the taskbar, or a window's top edge
        {
            public IntPtr Key;
            public int Y;                                     // screen Y of the ledge
            public int Left, Right;                           // the window's own extents
            public bool Ground;
            public List<(int L, int R)> Visible = new List<(int, int)>();   // the parts of the ledge you can actually see, as {L,R} screen-X ranges
            internal Pile Pile;
        }
        private sealed class Spark
        {
            public float X, Y, Vx, Vy, Life, Size;
            public bool Gold;
        }
        private readonly Random rnd = new Random();
        private readonly List<Flake> flakes = new List<Flake>();
        public int GroundY {get;private set;}                 // the taskbar's top edge
        public List<Ledge> Ledges {get;private set;} = new List<Ledge>();
        private readonly Dictionary<IntPtr,Pile> piles = new Dictionary<IntPtr,Pile>();
        private int frameNo;                                  // to rebuild a pile's bitmap only every few frames, not every frame

        // ---- decorations ----
        private readonly Bitmap[][] halos = new Bitmap[4][];
        private Bitmap[,] flakeSprites;                       // [size, brightness], centred in its own square
        private float[] flakeCentre;
        private Bitmap garland;                               // the whole string of wire, at full brightness
        private Bitmap[][] bulbSprites;                       // [bulb, brightness step]
        private PointF[] wire;                                // where the wire is, in screen coordinates
        private List<(PointF P, float Angle)> bulbs;
        private double sleighStart = -1.0;
        private double nextSleigh;
        private bool sleighToRight;
        private float sleighY;
        private Bitmap[] sleighLeft, sleighRight;
        private readonly List<Spark> sparks = new List<Spark>();
        private const double SleighFlight = 9.0;
        private const double SleighEvery = 360.0;             // at least this long between fly-overs
        private const double SleighFirst = 12.0;              // the first one comes sooner than that
        private const int FlakeSizes = 8, FlakeAlphas = 4;    // how coarsely a flake's size and brightness are grouped for drawing
        private double t;
        private readonly SolidBrush brush = new SolidBrush(Color.White);
        private readonly SolidBrush shadow = new SolidBrush(Color.Black);

        public World(Screen screen) : this(screen.Bounds, screen.Primary, Native.ScaleAt(new Point(screen.Bounds.X + screen.Bounds.Width / 2, screen.Bounds.Y + screen.Bounds.Height / 2))) {}

        public World(Rectangle bounds, bool primary, float scale)
        {
            Bounds = bounds;
            Primary = primary;
            S = scale;
            colW = 4 * S;
            GroundY = Bounds.Bottom;
            for (int c=0;c<4;c++)
            {
                halos[c] = new Bitmap[4];
                for (int b=0;b<4;b++) halos[c][b] = Art.Glow((int)(34*S), BulbColors[c], 60 + b*55);
            }
            nextSleigh = SleighFirst;
        }

        public void SendSantaNow() {nextSleigh = t;}

        // Where this monitor's snow can come to rest: the taskbar's top edge (if the taskbar is on this monitor), and
        // the top of every window behind which you can actually still see something.
        //
        // A window on top of another hides the part of that other window behind it (that stretch of it isn't a ledge
        // at all), and snow on a window that has moved slides off it.
        public void UpdateLedges(List<WinInfo> windows, List<Rectangle> taskbars, bool windowPiles)
        {
            var ledges = new List<Ledge>();
            // Every pile starts unseen; PileFor marks the ones still in use, and whatever is still
            // unseen after the loop is disposed and dropped.
            foreach (var p in piles.Values) p.Seen = false;
            GroundY = Bounds.Bottom;
            // Only a taskbar spanning at least half the monitor's width, in its lower half and
            // more than 8*S above the bottom, counts as the ground; a side or top taskbar leaves
            // GroundY at the monitor's bottom edge.
            foreach (Rectangle tb in taskbars) if (tb.IntersectsWith(Bounds) && tb.Width >= Bounds.Width/2 && tb.Top > Bounds.Top + Bounds.Height/2 && tb.Top < Bounds.Bottom - 8*S) GroundY = tb.Top;
            var ground = new Ledge {Key = GroundKey, Y = GroundY, Left = Bounds.Left, Right = Bounds.Right, Ground = true};
            ground.Visible.Add((Bounds.Left, Bounds.Right));
            ground.Pile = PileFor(GroundKey, new Rectangle(Bounds.Left, GroundY, Bounds.Width, 1), 22*S);
            ledges.Add(ground);
            if (windowPiles)
            for (int i=0;i<windows.Count;i++)
            {
                Rectangle w = windows[i].Rect;
                int wy = w.Top;
                if (wy <= Bounds.Top + 4 || wy >= GroundY - 4 || wy >= Bounds.Bottom) continue;  // off this monitor, or too close to the screen's top or the taskbar
                int vl = Math.Max(w.Left, Bounds.Left), vr = Math.Min(w.Right, Bounds.Right);
                if (vr - vl < 60*S || w.Left > Bounds.Right || w.Right < Bounds.Left) continue;  // too little of it is showing here, or not at all

                var ledge = new Ledge {Key = windows[i].Handle, Y = wy, Left = w.Left, Right = w.Right};
                var seg = new List<(int L, int R)> {(vl, vr)};
                // Windows are taken to be in front-to-back order, so only those before index i can
                // cover window i. The loop stops early once nothing of the ledge is left.
                for (int j=0;j<i && seg.Count>0;j++)             // every window above this one hides the part of it behind it
                {
                    Rectangle a = windows[j].Rect;
                    // A window covers this ledge only if it spans the row just above the top edge,
                    // which is where the snow sits.
                    if (a.Top <= wy - 1 && a.Bottom > wy - 1) seg = Subtract(seg, a.Left, a.Right);
                }
                // Visible stretches narrower than 24*S are dropped, so a thin sliver between two
                // windows never collects snow.
                foreach ((int l, int r) in seg) if (r-l >= 24*S) ledge.Visible.Add((l, r));
                ledge.Pile = PileFor(ledge.Key, new Rectangle(w.Left, wy, w.Width, 1), 16*S);
                ledges.Add(ledge);
            }
            var gone = new List<IntPtr>();
            foreach (var kv in piles) if (!kv.Value.Seen) gone.Add(kv.Key);
            foreach (IntPtr k in gone) {piles[k].Img?.Dispose(); piles.Remove(k);}
            Ledges = ledges;
        }
        /// <summary>
        /// Removes [a,b) from each half-open range. For example, (0,100) minus (30,60) gives (0,30)
        /// and (60,100), while (0,100) minus (-10,200) gives nothing.
        /// </summary>
        private static List<(int L, int R)> Subtract(List<(int L, int R)> segs, int a, int b)
        {
            var res = new List<(int, int)>();
            foreach (var s in segs)
            {
                int L=s.L, R=s.R;
                // The range doesn't overlap [a,b) at all, so it is kept whole.
                if (b <= L || a >= R) {res.Add((L,R)); continue;}
                if (a > L) res.Add((L, a));
                if (b < R) res.Add((b, R));
            }
            return res;
        }
        private Pile PileFor(IntPtr key, Rectangle owner, float max)
        {
            // One column per colW pixels, rounded up, and never fewer than one. For example, an
            // 802-pixel-wide window at S=1 (colW=4) gets 201 columns.
            int cols = Math.Max(1, (int)Math.Ceiling(owner.Width / colW));
            Pile p;
            if (piles.TryGetValue(key, out p))
            {
                // If the ledge has moved more than 2 pixels in either direction, or its width now
                // needs a different number of columns, the old snow is shed as falling flakes and
                // the heights start again from zero. The frame is reset so the bitmap is rebuilt
                // on the next draw.
                if (Math.Abs(p.Owner.Left - owner.Left) > 2 || Math.Abs(p.Owner.Top - owner.Top) > 2 || p.H.Length != cols) {ShakeOff(p); p.H = new float[cols]; p.ImgFrame = -1000;}
                // Max is refreshed every time because the scale-dependent cap (22*S or 16*S)
                // differs by ledge type.
                p.Owner = owner; p.Max = max; p.Seen = true;
                return p;
            }
            p = new Pile {Owner = owner, H = new float[cols], Seen = true, Max = max};
            piles[key] = p;
            return p;
        }
        // Snow on a window that's moving slides off it in little clumps, which continue downwards.
        private void ShakeOff(Pile p)
        {
            // Only every other column sheds a clump, and only where at least 2*S of snow lies.
            // Nothing is added once there are more than 1500 flakes, so a window that keeps moving
            // can't flood the list.
            for (int c=0;c<p.H.Length;c+=2)
            {
                if (p.H[c] < 2*S || flakes.Count > 1500) continue;
                flakes.Add(new Flake {X = p.Owner.Left + c*colW, Y = p.Owner.Top - p.H[c]*(float)rnd.NextDouble(), R = (1f + (float)rnd.NextDouble()*1.6f)*S, Vy = (60 + (float)rnd.NextDouble()*60)*S, Sway = 4*S, Freq = 1f, Phase = (float)(rnd.NextDouble()*6), A = 0.9f});
            }
        }

        // ---- snow ----

        private int TargetCount(int amount)
        {
            // How many flakes there should be at any one time, for a given screen size: one flake per so much screen area.
            float screenArea = (Bounds.Width / S) * (Bounds.Height / S);
            // Amount 3 packs the flakes densest and amount 1 sparsest; any other value gets the
            // middle density.
            float perPixel = amount == 3 ? 2600f : amount == 1 ? 9000f : 4800f;
            // The count is clamped to 50..800. For example, a 1920x1080 screen at S=1 with amount
            // 2 gives 2073600/4800 ≈ 432.
            return (int)Math.Min(800, Math.Max(50, screenArea / perPixel));
        }

        private Flake NewFlake(bool fromAbove)
        {
            // Squaring a uniform random number skews depth towards 1, so depth ranges from 1 to 4
            // with small values most common.
            float depth = 1f + (float)Math.Pow(rnd.NextDouble(), 2)*3f;        // most flakes are small and far away, a few are big and near
            return new Flake {
                X = Bounds.Left + (float)rnd.NextDouble()*Bounds.Width,
                Y = fromAbove ? Bounds.Top - (float)rnd.NextDouble()*Bounds.Height*0.9f - depth*3*S : Bounds.Top - depth*3*S,
                R = depth*S,
                Vy = (22 + depth*16)*S,
                Sway = (6 + (float)rnd.NextDouble()*20)*S,
                Freq = 0.4f + (float)rnd.NextDouble()*0.8f, Phase = (float)(rnd.NextDouble()*Math.PI*2),
                A = 0.55f + depth/4f*0.4f,
                Land = rnd.NextDouble() < 0.55,            // some flakes drift all the way to the taskbar, the rest settle on nearer things
            };
        }

        public void Update(float dt, bool snowing, Settings st)
        {
            t += dt;
            // With snowing off, the target is zero, so every flake dies on its next landing and
            // none are replaced.
            int target = snowing ? TargetCount(st.Amount) : 0;
            while (flakes.Count < target) flakes.Add(NewFlake(true));
            int alive = 0;
            float wind = (float)Math.Sin(t*0.05)*14*S;
            foreach (Flake f in flakes)
            {
                float prevY = f.Y;
                f.Y += f.Vy*dt;
                f.X += wind*dt;
                // Flakes blown more than 40*S past either side wrap around to the other side,
                // keeping the density steady under wind.
                if (f.X < Bounds.Left - 40*S) f.X += Bounds.Width + 80*S; else if (f.X > Bounds.Right + 40*S) f.X -= Bounds.Width + 80*S;
                f.Dx = (float)Math.Sin(f.Phase + t*f.Freq)*f.Sway;
                float x = f.X + f.Dx;
                bool landed = false;
                foreach (Ledge lg in Ledges)
                {
                    float sy = lg.Y - HeightAt(lg, x);
                    // A flake counts only when this step carried it from above the snow surface to
                    // at or below it. Checking the crossing rather than the position stops a fast
                    // flake from tunnelling through a ledge.
                    if (prevY >= sy || f.Y < sy || !OnVisible(lg, x)) continue;
                    if (lg.Ground)
                    {
                        if (rnd.NextDouble() < 0.45) Settle(lg, x, f.R);    // plenty fall on past the taskbar, it's not a flat shelf
                        landed = true;
                        break;
                    }
                    if (f.Land) {Settle(lg, x, f.R); landed = true; break;} // close-up flakes pile up on what they can reach
                }
                if (!landed && f.Y > GroundY + 6*S) landed = true;          // below everything that can catch it
                // A landed flake is recycled in place as a new flake from the top instead of being
                // allocated again. It is marked dead only once enough are alive, which is how the
                // count drops towards the target.
                if (landed) {if (alive >= target) f.Dead = true; else {Flake n = NewFlake(false); f.X = n.X; f.Y = n.Y; f.R = n.R; f.Vy = n.Vy; f.Sway = n.Sway; f.Freq = n.Freq; f.Phase = n.Phase; f.A = n.A; f.Land = n.Land;}}
                if (!f.Dead) alive++;
            }
            flakes.RemoveAll(f => f.Dead);

            // the snow on each ledge settles out a little (and all of it melts once it stops snowing)
            foreach (Pile p in piles.Values)
            {
                float[] h = p.H;
                float prev = h[0];
                // This smooths each interior column a fifth of the way towards its neighbours'
                // average, using the value from before this pass for the left neighbour. Both end
                // columns are left untouched.
                for (int c=1;c<h.Length-1;c++) {float cur = h[c]; h[c] = cur + 0.2f*(prev + h[c+1] - 2*cur); prev = cur;}
                // Snow melts at 1.5*S per second and never goes below zero.
                if (!snowing) for (int c=0;c<h.Length;c++) h[c] = Math.Max(0f, h[c] - 1.5f*S*dt);
            }

            if (Primary) UpdateSleigh(dt, snowing && st.Sleigh);
        }
        private float HeightAt(Ledge l, float x)
        {
            float[] h = l.Pile.H;
            // Positions outside the pile's columns read as zero height.
            int c = (int)((x - l.Pile.Owner.Left) / colW);
            return c < 0 || c >= h.Length ? 0 : h[c];
        }
        // Is this horizontal position part of any of the ledge's visible stretches? (Where a nearer window cuts in, it isn't.)
        private static bool OnVisible(Ledge l, float x)
        {
            foreach ((int a, int b) in l.Visible) if (x >= a && x < b) return true;
            return false;
        }
        // Drop a little flake out of the air onto this ledge, piling up at its drop point.
        private void Settle(Ledge l, float x, float r)
        {
            Pile p = l.Pile;
            int c = (int)((x - p.Owner.Left)/colW);
            for (int i=-3;i<=3;i++)
            {
                int cc = c + i;
                if (cc < 0 || cc >= p.H.Length) continue;
                // Adds a Gaussian bump across seven columns centred on the landing point: weight 1
                // in the middle, about 0.78 one column out and about 0.1 three columns out. Each
                // column is capped at the pile's Max.
                p.H[cc] = Math.Min(p.Max, p.H[cc] + r*1.5f*(float)Math.Exp(-(i*i)/4.0));
            }
        }

        // ---- the sleigh (primary display) ----

        private void UpdateSleigh(float dt, bool allowed)
        {
            // A new fly-over starts only when none is in flight, the sleigh is allowed, and it is
            // due.
            if (sleighStart < 0 && allowed && t >= nextSleigh)
            {
                if (sleighLeft == null)   // built on the first fly-over, so a machine with the settings off never pays for it
                {
                    float scale = 1.35f*S;
                    sleighLeft = new Bitmap[]{Art.Sleigh(scale,0,false), Art.Sleigh(scale,1,false)};
                    sleighRight = new Bitmap[]{Art.Sleigh(scale,0,true), Art.Sleigh(scale,1,true)};
                }
                // Each flight goes the opposite way to the one before.
                sleighStart = t; sleighToRight = !sleighToRight;
                sleighY = Bounds.Top + Bounds.Height*(0.10f + 0.08f*(float)rnd.NextDouble());
            }
            if (sleighStart >= 0)
            {
                double u = (t - sleighStart)/SleighFlight;
                // When a flight ends, the next one is scheduled SleighEvery seconds after it
                // finished, not after it started.
                if (u >= 1) {sleighStart = -1; nextSleigh = t + SleighEvery;}
                else
                {
                    var rect = SleighRect(u);
                    // little sparks off the runners as it goes past
                    for (int i=0;i<3;i++)
                    {
                        float ex = sleighToRight ? rect.x + 8*S : rect.x + rect.w - 8*S;
                        sparks.Add(new Spark {X = ex, Y = rect.y + rect.h*(0.65f + 0.2f*(float)rnd.NextDouble()),
                            Vx = (sleighToRight?-1:1)*(20 + (float)rnd.NextDouble()*40)*S, Vy = (10 + (float)rnd.NextDouble()*30)*S,
                            Life = 1f, Size = (2 + (float)rnd.NextDouble()*3.5f)*S, Gold = rnd.NextDouble() < 0.7});
                    }
                }
            }
            // Sparks fade out over 1.5 seconds and keep moving after the sleigh has gone.
            foreach (Spark s in sparks) {s.X += s.Vx*dt; s.Y += s.Vy*dt; s.Life -= dt/1.5f;}
            sparks.RemoveAll(s => s.Life <= 0);
        }
        private (float x,float y,float w,float h) SleighRect(double u)
        {
            Bitmap img = sleighLeft[0]; float w = img.Width, h = img.Height;
            // u runs from 0 to 1 and moves the sleigh from fully off one edge to fully off the
            // other, a distance of the screen width plus its own width.
            float x = sleighToRight ? Bounds.Left - w + (float)u*(Bounds.Width + w) : Bounds.Right - (float)u*(Bounds.Width + w);
            // The sleigh rises 30*S over the flight and bobs through two and a half sine waves of
            // ±10*S.
            float y = sleighY - (float)u*30*S + (float)Math.Sin(u*Math.PI*5)*10*S;
            return (x, y, w, h);
        }

        // Falling snow is a white dot (plus, for the larger flakes, a faint dark one just behind it). These are drawn many
        // times a frame, so there are eight sizes and four brightnesses, each baked once into its own bitmap and stamped
        // down with a single draw call apiece.
        private void BuildFlakeSprites()
        {
            flakeSprites = new Bitmap[FlakeSizes, FlakeAlphas];
            flakeCentre = new float[FlakeSizes];
            for (int sz=0; sz<FlakeSizes; sz++)
            {
                float r = (1f + sz*3f/(FlakeSizes-1))*S;    // spans the flakes' sizes
                float centre = flakeCentre[sz] = 1 + r;     // the margin stops the anti-aliased edge being cut off at the image's corners
                int dim = (int)Math.Ceiling(2*r + 2.5f*S) + 2;
                for (int a=0; a<FlakeAlphas; a++)
                {
                    float bright = 0.55f + a*0.4f/(FlakeAlphas-1);
                    var bmp = Art.NewBitmap(dim, dim);
                    using (Graphics gr = Graphics.FromImage(bmp))
                    {
                        gr.SmoothingMode = SmoothingMode.AntiAlias;
                        if (r > 1.4f*S)
                            using (var cool = new SolidBrush(Color.FromArgb((int)(bright*60), 20, 40, 70)))
                                gr.FillEllipse(cool, centre - r + 0.9f*S, centre - r + 0.9f*S, 2*r, 2*r);
                        using (var hot = new SolidBrush(Color.FromArgb((int)(bright*255), 255, 255, 255)))
                            gr.FillEllipse(hot, centre - r, centre - r, 2*r, 2*r);
                    }
                    flakeSprites[sz, a] = bmp;
                }
            }
        }

        public void Draw(Graphics g, Settings st)
        {
            frameNo++;
            if (flakeSprites == null) BuildFlakeSprites();
            g.ResetTransform();
            g.TranslateTransform(-Bounds.X, -Bounds.Y);    // draw in screen coordinates onto this monitor's surface
            DrawPiles(g);
            foreach (Flake f in flakes)
            {
                // Reverses NewFlake's formulas to find the sprite: R/S runs from 1 to 4 across the
                // sizes, and A runs from 0.55 to 0.95 across the brightnesses. Both indices are
                // clamped, since shed clumps have A of 0.9 and their own sizes.
                int szIdx = Math.Max(0, Math.Min(FlakeSizes-1, (int)Math.Round((f.R/S - 1)*(FlakeSizes-1)/3f))), aIdx = Math.Max(0, Math.Min(FlakeAlphas-1, (int)Math.Round((f.A - 0.55f)/0.4f*(FlakeAlphas-1))));
                float centre = flakeCentre[szIdx];
                g.DrawImageUnscaled(flakeSprites[szIdx, aIdx], (int)(f.X + f.Dx - centre), (int)(f.Y - centre));
            }
            if (st.Lights) DrawLights(g);
            if (Primary) DrawSleigh(g);
            g.ResetTransform();
        }
        private void DrawPiles(Graphics g)
        {
            foreach (Ledge l in Ledges)
            {
                Pile p = l.Pile;
                if (l.Visible.Count == 0) continue;
                // The bitmap is rebuilt every sixth frame, and also at once whenever the ledge's Y
                // has changed, so the snow never lags behind a moving window.
                if (frameNo - p.ImgFrame >= 6 || p.ImgY != l.Y) RebuildPile(l);
                if (p.Img == null) continue;
                Region save = g.Clip;
                // One bitmap is stamped once per visible stretch, each clipped to that stretch, so
                // covered parts of the ledge stay bare.
                foreach ((int a, int b) in l.Visible) {g.SetClip(new Rectangle(a, p.ImgRect.Y, b-a, p.ImgRect.Height)); g.DrawImageUnscaled(p.Img, p.ImgRect.X, p.ImgRect.Y);}
                g.Clip = save; save.Dispose();
            }
        }

        // A pile's mound, drawn once into its own bitmap and stamped down with a clip per visible stretch. Only rebuilt
        // every few frames.
        private void RebuildPile(Ledge l)
        {
            Pile p = l.Pile;
            p.ImgFrame = frameNo; p.ImgY = l.Y;
            float maxH = 0;
            foreach (float v in p.H) if (v > maxH) maxH = v;
            // A pile that is almost empty keeps no bitmap, and DrawPiles skips it.
            if (maxH < 0.6f*S) {if (p.Img != null) {p.Img.Dispose(); p.Img = null;} return;}
            int left = Math.Max(p.Owner.Left, Bounds.Left), right = Math.Min(p.Owner.Right, Bounds.Right);
            // The bitmap covers the full height the pile could reach (Max) plus 8*S above and 1*S
            // below, clipped sideways to this monitor. Heights are capped at Max, so the mound
            // always fits.
            Rectangle rect = new Rectangle(left, (int)(l.Y - p.Max - 8*S), Math.Max(1, right - left), (int)(p.Max + 9*S));
            if (p.Img == null || p.Img.Width != rect.Width || p.Img.Height != rect.Height)
            {
                if (p.Img != null) p.Img.Dispose();
                p.Img = Art.NewBitmap(rect.Width, rect.Height);
            }
            p.ImgRect = rect;
            using (Graphics gr = Graphics.FromImage(p.Img))
            using (GraphicsPath path = new GraphicsPath())
            {
                gr.Clear(Color.Transparent);
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.TranslateTransform(-rect.X, -rect.Y);
                var pts = new List<PointF>(p.H.Length + 2);
                float pl = p.Owner.Left, pr = p.Owner.Left + p.Owner.Width;
                // The ends are drawn at 60% of the end columns' heights, so the mound tapers off
                // at the window's edges.
                pts.Add(new PointF(pl, l.Y - p.H[0]*0.6f));
                for (int c=0;c<p.H.Length;c++) pts.Add(new PointF(pl + (c + 0.5f)*colW, l.Y - p.H[c]));
                pts.Add(new PointF(pr, l.Y - p.H[p.H.Length-1]*0.6f));
                path.AddLine(pr, l.Y + 1, pl, l.Y + 1);
                path.AddLines(pts.ToArray());
                path.CloseFigure();
                using (var fill = new LinearGradientBrush(new PointF(0, l.Y - maxH - 1), new PointF(0, l.Y + 1), Color.FromArgb(252,255,255,255), Color.FromArgb(245,214,226,242)))
                    gr.FillPath(fill, path);
                using (var rim = new Pen(Color.FromArgb(150, 150, 172, 205), 1*S)) gr.DrawLines(rim, pts.ToArray());
            }
        }

        // ---- holiday lights ----

        private void LayoutLights()
        {
            float spacing = 170*S;         // gap between the bulbs
            float sag = 16*S;              // how far the wire dips between the ends
            float topY = Bounds.Top + 2*S; // both ends of the wire hang here
            var wirePts = new List<PointF>();
            for (float x = Bounds.Left; x <= Bounds.Right + 1; x += 6*S)
            {
                // The wire repeats one parabola every spacing. 4u(1-u) is 0 at both ends and 1 in
                // the middle, so the lowest point is topY + sag.
                float u = ((x - Bounds.Left) % spacing)/spacing;    // how far along this stretch of wire we are, 0..1
                wirePts.Add(new PointF(x, topY + sag*4*u*(1-u)));
            }
            wire = wirePts.ToArray();
            bulbs = new List<(PointF P, float Angle)>();
            // Four bulbs per span, placed at the centres of the quarters (u = 0.125, 0.375, ...),
            // so none sits at a span's cusp.
            float step = spacing/4;
            for (float x = Bounds.Left + step/2; x < Bounds.Right; x += step)
            {
                float u = ((x - Bounds.Left) % spacing)/spacing;
                float y = topY + sag*4*u*(1-u);
                // The derivative of the sag curve. It is zero in the middle of a span, so the
                // centre bulbs hang straight.
                float slope = sag*4*(1-2*u)/spacing;                // how steep the wire is there, which is which way the bulb tilts
                bulbs.Add((new PointF(x, y), (float)(Math.Atan(slope)*180/Math.PI)));
            }
        }
        private void BuildLights()
        {
            LayoutLights();
            // the whole string of wire as one transparent bitmap, stamped down once a frame
            garland = Art.NewBitmap(Bounds.Width, (int)(30*S));
            using (Graphics gWire = Graphics.FromImage(garland))
            {
                gWire.SmoothingMode = SmoothingMode.AntiAlias;
                gWire.TranslateTransform(-Bounds.X, -Bounds.Y);
                using (var pen = new Pen(Color.FromArgb(235, 24, 52, 36), 1.6f*S)) gWire.DrawLines(pen, wire);
            }
            int dim = (int)(46*S);
            bulbSprites = new Bitmap[bulbs.Count][];
            for (int i=0;i<bulbs.Count;i++)
            {
                bulbSprites[i] = new Bitmap[4];
                Color col = BulbColors[i % 4];
                for (int b=0;b<4;b++)
                {
                    double bright = 0.35 + b*0.65/3;
                    var bmp = Art.NewBitmap(dim, dim);
                    using (Graphics gC = Graphics.FromImage(bmp))
                    using (var bg = new SolidBrush(Color.White))
                    {
                        gC.SmoothingMode = SmoothingMode.AntiAlias;
                        Bitmap halo = halos[i % 4][b];
                        gC.DrawImage(halo, dim/2f - halo.Width/2f, dim/2f - halo.Height/2f, halo.Width, halo.Height);
                        // The bulb hangs from 8*S above the sprite's centre, and DrawLights adds
                        // the same 8*S when placing it, so the cap lands on the wire.
                        gC.TranslateTransform(dim/2f, dim/2f - 8*S);
                        gC.RotateTransform(bulbs[i].Angle);
                        bg.Color = Color.FromArgb(255, 60, 66, 60);
                        gC.FillRectangle(bg, -2.2f*S, 0, 4.4f*S, 3.2f*S);                                                    // the bulb's little cap
                        float dark = (float)(0.45 + 0.55*bright);
                        bg.Color = Color.FromArgb(255, (int)(col.R*dark), (int)(col.G*dark), (int)(col.B*dark));
                        gC.FillEllipse(bg, -3.6f*S, 2.6f*S, 7.2f*S, 10.5f*S);
                        bg.Color = Color.FromArgb((int)(120*bright), 255, 255, 255);
                        gC.FillEllipse(bg, -1.8f*S, 4*S, 2.2f*S, 3.6f*S);                                                    // the highlight down the middle of the bulb
                    }
                    bulbSprites[i][b] = bmp;
                }
            }
        }
        private void DrawLights(Graphics g)
        {
            if (garland == null) BuildLights();
            g.DrawImageUnscaled(garland, Bounds.X, Bounds.Y);
            int pattern = (int)(t/12.0) % 3;                  // what the lights do for twelve seconds, then move on
            for (int i=0;i<bulbs.Count;i++)
            {
                PointF P = bulbs[i].P;
                double bright;
                switch (pattern)
                {
                    case 0: bright = 0.55 + 0.45*Math.Sin(t*2.2 + i*1.3); break;                  // everything breathing gently
                    // Every fourth bulb is lit, and the lit set shifts four times a second. The
                    // double modulo keeps the result non-negative when i exceeds the tick.
                    case 1: bright = (((int)(t*4) - i) % 4 + 4) % 4 == 0 ? 1.0 : 0.35; break;     // a chase, running along the wire
                    default: bright = ((int)(t*1.5 + i) % 2 + 2) % 2 == 0 ? 1.0 : 0.4; break;     // every other bulb, in turn
                }
                // Maps brightness from 0.35..1.0 onto the four sprite levels. For example, 0.55
                // gives round(0.92) = 1.
                int level = Math.Max(0, Math.Min(3, (int)Math.Round((bright - 0.35)/0.65*3)));
                Bitmap img = bulbSprites[i][level];
                g.DrawImageUnscaled(img, (int)(P.X - img.Width/2f), (int)(P.Y + 8*S - img.Height/2f));
            }
        }
        private void DrawSleigh(Graphics g)
        {
            foreach (Spark s in sparks)
            {
                brush.Color = s.Gold ? Color.FromArgb((int)(230*s.Life), 255, 214, 120) : Color.FromArgb((int)(230*s.Life), 255, 255, 255);
                g.FillEllipse(brush, s.X - s.Size/2f, s.Y - s.Size/2f, s.Size, s.Size);
            }
            if (sleighStart < 0) return;
            double u = (t - sleighStart)/SleighFlight;
            // Clamped at 1 because a draw can come after t passes the flight's end but before
            // Update clears it.
            var rect = SleighRect(Math.Min(1, u));
            Bitmap[] frames = sleighToRight ? sleighRight : sleighLeft;
            // The two animation frames alternate every 0.14 seconds.
            g.DrawImageUnscaled(frames[(int)(t/0.14)%2], (int)rect.x, (int)rect.y);
        }

        public string Stats {get {return string.Format("flakes={0} ledges={1} ground={2} sleigh={3}", flakes.Count, Ledges.Count, GroundY, sleighStart >= 0 ? "flying" : "no");}}

        public bool Busy         // anything left to do at all (so the overlay can stop redrawing once it's over)
        {
            get
            {
                // The sleigh and sparks can keep this true after snow has stopped, and so can
                // piles that are still melting.
                if (flakes.Count > 0 || sparks.Count > 0 || sleighStart >= 0) return true;
                return AnyPile();
            }
        }
        private bool AnyPile()
        {
            foreach (Pile p in piles.Values) foreach (float v in p.H) if (v > 0.3f) return true;
            return false;
        }
        public void Dispose()
        {
            brush.Dispose(); shadow.Dispose();
            foreach (Bitmap[] row in halos) foreach (Bitmap b in row) if (b != null) b.Dispose();
            if (flakeSprites != null) foreach (Bitmap b in flakeSprites) b.Dispose();
            if (garland != null) garland.Dispose();
            if (bulbSprites != null) foreach (Bitmap[] row in bulbSprites) foreach (Bitmap b in row) b.Dispose();
            foreach (Pile p in piles.Values) if (p.Img != null) p.Img.Dispose();
            if (sleighLeft != null) foreach (Bitmap b in sleighLeft) b.Dispose();
            if (sleighRight != null) foreach (Bitmap b in sleighRight) b.Dispose();
        }
    }
}
