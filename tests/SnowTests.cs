/*
 * Checks the snow overlay on a made-up 1600 by 1000 primary screen whose 40-pixel taskbar is the
 * ground. Each test steps a World in tenths of a second with given Settings, renders it through an
 * Overlay and counts matching pixels in a screenshot with the Fresh helpers. Flake counts are read
 * from the World's Stats text. The Walker is moved by Update and by its mouse handlers, reached by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace MimeNo.Tests
{
    public class SnowTests : Fresh
    {
        /// <summary>
        /// The taskbar lies along the bottom 40 pixels, so its top, 960, is the ground height the
        /// tests expect.
        /// </summary>
        private static readonly Rectangle Screen = new Rectangle(0, 0, 1600, 1000);
        private static readonly List<Rectangle> Taskbar = new List<Rectangle> {new Rectangle(0, 960, 1600, 40)};
        private static readonly List<WinInfo> NoWindows = new List<WinInfo>();

        /// <summary>
        /// Stats must contain "flakes=" followed by digits, or the parse fails.
        /// </summary>
        private static int Flakes(World w) { return int.Parse(Regex.Match(w.Stats, @"flakes=(\d+)").Groups[1].Value); }

        /// <summary>
        /// Each step is 0.1 seconds, so 1000 steps are 100 seconds.
        /// </summary>
        private static void Run(World w, Settings st, int steps, bool snowing)
        {
            for (int i = 0; i < steps; i++) w.Update(0.1f, snowing, st);
        }

        // Snow and the sleigh's sparks are white or gold; the bulbs and the sleigh are strongly coloured.
        private static bool Coloured(Color c) { return c.A > 0 && Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 120 && !(c.R > 200 && c.G > 150); }
        private static bool White(Color c) { return c.R > 200 && c.G > 200 && c.B > 200; }

        /// <summary>
        /// Builds a primary world at scale 1 with no windows and the taskbar. It lets the caller
        /// act before the first step, then updates and renders once per step, snowing as st.Snow
        /// says. The caller disposes the overlay.
        /// </summary>
        private static Overlay Rendered(Settings st, int steps, Action<World> first = null)
        {
            var o = new Overlay(new World(Screen, true, 1f));
            o.World.UpdateLedges(NoWindows, Taskbar, st.Piles);
            first?.Invoke(o.World);
            for (int i = 0; i < steps; i++) {o.World.Update(0.1f, st.Snow, st); o.Render(true, st);}
            return o;
        }

        [Fact]
        public void SnowFallsOnTheScreenHeavierWithMoreAndRunsOutWhenOff()
        {
            // With lights and sleigh off, the only white in the shot comes from snow.
            var st = new Settings {Lights = false, Sleigh = false, Amount = 1};
            using (var o = Rendered(st, 20))
            {
                Assert.True(o.Visible);
                Assert.True(Pixels(Shot(o), Screen, White) > 50);
                int light = Flakes(o.World);
                // Raising Amount from 1 to 3 must show more flakes after a single step.
                st.Amount = 3;
                Run(o.World, st, 1, true);
                Assert.True(Flakes(o.World) > light);
                // After 100 seconds without snow every flake is gone, the world is idle, and
                // rendering with false hides the overlay.
                Run(o.World, st, 1000, false);
                Assert.Equal(0, Flakes(o.World));
                Assert.False(o.World.Busy);
                o.Render(false, st);
                Assert.False(o.Visible);
            }
        }

        [Fact]
        public void LightsHangAlongTheTopOnlyWhenOn()
        {
            // Pure red (255, 0, 0) counts as coloured, with a spread of 255. Gold (255, 215, 0)
            // does not, because red above 200 with green above 150 is excluded.
            var band = new Rectangle(0, 0, Screen.Width, 50);
            using (var on = Rendered(new Settings {Sleigh = false}, 3))
                Assert.True(Pixels(Shot(on), band, Coloured) > 200);
            using (var off = Rendered(new Settings {Sleigh = false, Lights = false}, 3))
                Assert.Equal(0, Pixels(Shot(off), band, Coloured));
        }

        [Fact]
        public void SleighFliesAcrossThePrimaryScreenWhenSentAndAllowed()
        {
            var st = new Settings {Lights = false};
            using (var o = Rendered(st, 30, w => w.SendSantaNow()))
            {
                Assert.Contains("sleigh=flying", o.World.Stats);
                // The sleigh is looked for in the top half of the screen.
                Assert.True(Pixels(Shot(o), new Rectangle(0, 0, Screen.Width, Screen.Height / 2), Coloured) > 300);
            }
            st.Sleigh = false;
            using (var o = Rendered(st, 30, w => w.SendSantaNow()))
                Assert.Contains("sleigh=no", o.World.Stats);
        }

        [Fact]
        public void SnowPilesOnTheGroundAndOnWhatCanBeSeenOfWindows()
        {
            var st = new Settings();
            var w = new World(Screen, true, 1f);
            // The front window spans x 300 to 800 and the back one spans x 600 to 1400. The front
            // covers the back's top edge from 600 to 800, leaving (800, 1400) visible.
            var front = new WinInfo {Handle = new IntPtr(1), Rect = new Rectangle(300, 100, 500, 400)};
            var back = new WinInfo {Handle = new IntPtr(2), Rect = new Rectangle(600, 200, 800, 300)};
            var windows = new List<WinInfo> {front, back};
            w.UpdateLedges(windows, Taskbar, true);
            Assert.Equal(960, w.GroundY);
            World.Ledge behind = w.Ledges.Single(l => l.Key == back.Handle);
            Assert.Equal(new[] {(800, 1400)}, behind.Visible);

            Run(w, st, 400, true);
            // After 40 seconds of snow, every ledge holds a pile higher than 1 somewhere.
            Assert.True(w.Ledges.All(l => l.Pile.H.Max() > 1));

            // Moving the back window down 50 pixels must leave its ledge with no snow.
            back.Rect.Offset(0, 50);
            w.UpdateLedges(windows, Taskbar, true);
            Assert.True(w.Ledges.Single(l => l.Key == back.Handle).Pile.H.All(h => h == 0));

            // With piles off, only one ledge remains, and it clears within 100 seconds.
            w.UpdateLedges(windows, Taskbar, false);
            Assert.Single(w.Ledges);
            Run(w, st, 1000, false);
            Assert.False(w.Busy);
        }

        [Fact]
        public void OnlyAWideLowTaskbarIsTheGround()
        {
            var w = new World(Screen, true, 1f);
            // One taskbar is tall and narrow at the left, the other is wide but at the top.
            // Neither counts, so the ground is the screen bottom, 1000.
            w.UpdateLedges(NoWindows, new List<Rectangle> {new Rectangle(0, 0, 60, 1000), new Rectangle(0, 0, 1600, 40)}, true);
            Assert.Equal(Screen.Bottom, w.GroundY);
        }

        // Santa taken by his feet, carried to (x, y) and let go.
        private static void Drag(Walker santa, int x, int y)
        {
            // The grip is the bottom middle of the Walker, where its feet are. The move adds
            // target minus foot, so the feet end at (x, y). For example, feet at (700, 960) and
            // target (400, 200) give a move of (-300, -760).
            int gx = santa.Width / 2, gy = santa.Height - 1;
            Action<string, int, int> mouse = (what, mx, my) => typeof(Walker).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(santa, new object[] {new MouseEventArgs(MouseButtons.Left, 1, mx, my, 0)});
            mouse("OnMouseDown", gx, gy);
            mouse("OnMouseMove", gx + x - (int)santa.FootX, gy + y - (int)santa.FootY);
            mouse("OnMouseUp", gx, gy);
        }

        [Fact]
        public void SantaWalksTheGroundAndDroppedAboveAWindowFallsOntoIt()
        {
            var w = new World(Screen, true, 1f);
            using (var santa = new Walker(new ContextMenuStrip(), (x, y) => w, w))
            {
                // The window's top edge, at y 300, spans x 200 to 800, so a drop at x 400 lands
                // above it.
                w.UpdateLedges(new List<WinInfo> {new WinInfo {Handle = new IntPtr(1), Rect = new Rectangle(200, 300, 600, 300)}}, Taskbar, true);
                santa.Update(0.1f, true);
                Assert.True(santa.Visible);
                Assert.Equal(960, santa.FootY);
                float x0 = santa.FootX;
                for (int i = 0; i < 10; i++) santa.Update(0.1f, true);
                Assert.NotEqual(x0, santa.FootX);
                Assert.Equal(960, santa.FootY);

                Drag(santa, 400, 200);
                // The feet stay where they were let go, then fall onto the window top within 2
                // seconds.
                Assert.Equal(200, santa.FootY);
                for (int i = 0; i < 20; i++) santa.Update(0.1f, true);
                Assert.Equal(300, santa.FootY);

                // Passing false hides him.
                santa.Update(0.1f, false);
                Assert.False(santa.Visible);
            }
        }

        [Fact]
        public void SantaTurnsAtTheScreensEdgeUnlessAnotherScreenGoesOn()
        {
            // Two 800 by 600 screens side by side, with only the left one primary. With no
            // taskbars, the ground is each screen's bottom, 600.
            var left = new World(new Rectangle(0, 0, 800, 600), true, 1f);
            var right = new World(new Rectangle(800, 0, 800, 600), false, 1f);
            left.UpdateLedges(NoWindows, new List<Rectangle>(), true);
            right.UpdateLedges(NoWindows, new List<Rectangle>(), true);
            // "alone" only ever sees the left world, while "santa" picks a world by x.
            using (var alone = new Walker(new ContextMenuStrip(), (x, y) => left, left))
            using (var santa = new Walker(new ContextMenuStrip(), (x, y) => x < 800 ? left : right, left))
            {
                // After 20 seconds, the walker limited to one screen has turned back, and the
                // other has crossed to the right screen.
                for (int i = 0; i < 200; i++) {alone.Update(0.1f, true); santa.Update(0.1f, true);}
                Assert.True(alone.FootX < 800 - 40);                // he went right to the edge and back
                Assert.True(santa.FootX > 800);
                Assert.Equal(600, santa.FootY);

                Drag(santa, 400, 100);                              // dropped over the other screen, he lands on its ground
                for (int i = 0; i < 20; i++) santa.Update(0.1f, true);
                Assert.Equal(600, santa.FootY);
                Assert.True(santa.FootX < 800);
            }
        }
    }
}
