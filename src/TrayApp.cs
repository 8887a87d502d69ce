/*
 * Runs the tray icon and drives every animation from one 15 ms UI timer, which is throttled to
 * about 30 frames a second. Each tick checks the shared Settings object to decide whether effects
 * should run: not locked, no full-screen app, and at least one effect on. While they run, each
 * frame's time is charged against the free allowance, window ledges are refreshed four times a
 * second, and each screen's Overlay updates its World and renders before the Walker moves. Display
 * changes rebuild the overlays on the UI thread. Once time runs out, the unlock form opens and the
 * server is polled every 45 seconds until a code arrives for Unlocked to store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MimeNo
{
    /// <summary>The Christmas snow in the tray. Free for 15 minutes, then asks for a one-time
    /// payment of ₹49. Every screen gets its own see-through snow window, and Santa walks between them.</summary>
    internal sealed class TrayApp : ApplicationContext
    {
        private readonly Icon icon;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        private readonly System.Windows.Forms.Timer timer;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Settings st = Settings.Load();
        /// <summary>
        /// Rebuilt on every display change, closing the old windows first.
        /// </summary>
        private List<Overlay> overlays = new List<Overlay>();
        /// <summary>
        /// Created once and kept across rebuilds; it finds the screen it is on through WorldAt.
        /// </summary>
        private Walker walker;
        private UnlockForm unlockForm;

        /// <summary>
        /// Times in stopwatch seconds at which each periodic job next runs; starting at zero makes
        /// each one run on the first tick.
        /// </summary>
        private double last, nextLedges, nextFullscreen, nextSave, nextTop, nextPoll;
        private bool fullscreen;
        /// <summary>
        /// Makes sure the immediate poll is scheduled only the first time the form opens in the
        /// locked state.
        /// </summary>
        private bool lockedShown;

        private ToolStripMenuItem snowItem, pilesItem, lightsItem, sleighItem, walkerItem, autoItem, timeItem, unlockItem;
        private ToolStripMenuItem santaNowItem;
        private readonly ToolStripMenuItem[] amountItems = new ToolStripMenuItem[3];

        public TrayApp()
        {
            // The icon is an embedded resource; the full-size copy is kept for the unlock form,
            // and a small-size copy goes in the tray.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("tree.ico"))
                icon = new Icon(s);

            menu = BuildMenu();
            // OnDisplayChanged posts through the menu, and BeginInvoke needs a window handle, which the
            // menu would otherwise get only when it is first opened.
            var handle = menu.Handle;
            tray = new NotifyIcon {
                Icon = new Icon(icon, SystemInformation.SmallIconSize),
                Text = "BrideLix Christmas",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Left clicks open the same menu as right clicks by calling NotifyIcon's non-public
            // method through reflection; if that method isn't found, left clicks do nothing.
            tray.MouseClick += (s, e) => {
                if (e.Button != MouseButtons.Left) return;
                var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi != null) mi.Invoke(tray, null);
            };

            BuildOverlays();
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;

            // 15 ms is finer than the frame pace; Tick itself skips calls until the next 1/30 s
            // slot.
            timer = new System.Windows.Forms.Timer { Interval = 15 };
            timer.Tick += (s, e) => Tick();
            timer.Start();

            if (st.FirstRun)
            {
                // Saving at once writes both stores, so the next Load no longer reports a first
                // run.
                st.Save();
                tray.ShowBalloonTip(6000, "Merry Christmas!",
                    "Snow is falling on your desktop. Click the tree icon by the clock for options. Drag Santa around for fun.",
                    ToolTipIcon.Info);
            }
            // Starting already locked shows the unlock form at once instead of waiting for a tick.
            if (st.Locked) ShowUnlock();
        }

        private ContextMenuStrip BuildMenu()
        {
            var m = new ContextMenuStrip();
            snowItem = Item(m, "Snow", () => st.Snow, v => st.Snow = v);

            var amount = new ToolStripMenuItem("Snow amount");
            string[] names = { "Light", "Medium", "Heavy" };
            for (int i = 0; i < 3; i++)
            {
                // level is copied on each pass so each item keeps its own value 1, 2 or 3 rather
                // than the loop variable's final value.
                int level = i + 1;
                var one = amountItems[i] = new ToolStripMenuItem(names[i]);
                one.Click += (s, e) => { st.Amount = level; st.Save(); };
                amount.DropDownItems.Add(one);
            }

            pilesItem = Item(m, "Snow piles up on windows", () => st.Piles, v => st.Piles = v);
            lightsItem = Item(m, "Christmas lights", () => st.Lights, v => st.Lights = v);
            sleighItem = Item(m, "Santa's sleigh flies by", () => st.Sleigh, v => st.Sleigh = v);

            santaNowItem = new ToolStripMenuItem("Send Santa's sleigh now");
            santaNowItem.Click += (s, e) => {
                st.Sleigh = true;
                st.Save();
                // The sleigh option is turned on, and only the primary screen's World is asked to
                // send it.
                foreach (var o in overlays) if (o.World.Primary) o.World.SendSantaNow();
            };

            walkerItem = Item(m, "Santa walks on the taskbar", () => st.Walker, v => st.Walker = v);

            autoItem = new ToolStripMenuItem("Start with Windows") { CheckOnClick = true };
            // Writes the Run entry directly; Opening reads it back, so the check mark follows the
            // registry.
            autoItem.Click += (s, e) => Settings.AutoStart = autoItem.Checked;

            timeItem = new ToolStripMenuItem { Enabled = false };
            unlockItem = new ToolStripMenuItem("Unlock for " + Settings.Price + "...");
            unlockItem.Click += (s, e) => ShowUnlock();

            var brideLix = new ToolStripMenuItem("Get BrideLix for Netflix (free)");
            brideLix.Click += (s, e) => Unlock.Open(Unlock.BrideLixUrl);
            var quit = new ToolStripMenuItem("Quit");
            quit.Click += (s, e) => Quit();

            m.Items.AddRange(new ToolStripItem[] {
                snowItem, amount,
                pilesItem, lightsItem, sleighItem, santaNowItem, walkerItem,
                new ToolStripSeparator(), autoItem,
                new ToolStripSeparator(), timeItem, unlockItem, brideLix,
                new ToolStripSeparator(), quit
            });
            // Menu state is refreshed on every opening rather than live, so a change made
            // elsewhere shows the next time the menu opens.
            m.Opening += (s, e) => {
                for (int i = 0; i < 3; i++) amountItems[i].Checked = st.Amount == i + 1;
                autoItem.Checked = Settings.AutoStart;
                // For example, with 600 s used the item reads "Free time left: 5 min".
                timeItem.Text = st.Unlocked ? "Unlocked. Merry Christmas!"
                    : st.Locked ? "Your free 15 minutes are used"
                    : "Free time left: " + st.MinutesLeft + " min";
                unlockItem.Visible = !st.Unlocked;
            };
            return m;
        }

        /// <summary>One see-through snow window per screen, so the snow falls on every monitor.
        /// Santa starts on the primary screen.</summary>
        private void BuildOverlays()
        {
            // Closing the old windows first leaves no window behind for a screen that was removed.
            foreach (var o in overlays) o.Close();
            overlays = Screen.AllScreens.Select(s => new Overlay(new World(s))).ToList();
            foreach (var o in overlays) o.Show();
            // Falls back to the first screen when none reports itself as primary.
            var primary = overlays.FirstOrDefault(o => o.World.Primary) ?? overlays[0];
            if (walker == null)
            {
                // Built only on the first call; the WorldAt lambda reads the overlays field when
                // it is called, so later rebuilds are seen without making a new walker.
                walker = new Walker(menu, (x, y) => WorldAt(x, y), primary.World);
                walker.Show();
            }
            // Resetting to zero makes the next active tick recompute ledges for the new screens.
            nextLedges = 0;
        }

        private World WorldAt(float x, float y)
        {
            // Returns the World whose bounds contain the point; points off every screen, such as a
            // gap between monitors of different heights, go to the primary screen.
            foreach (var o in overlays)
                if (o.World.Bounds.Contains((int)x, (int)y)) return o.World;
            var primary = overlays.FirstOrDefault(o => o.World.Primary) ?? overlays[0];
            return primary.World;
        }

        private void OnDisplayChanged(object sender, EventArgs e)
        {
            // The system event may be raised off the UI thread, so the rebuild is posted through
            // the menu, whose handle the constructor created.
            menu.BeginInvoke(new Action(BuildOverlays));
        }

        private double nextFrame;
        private void Tick()
        {
            double now = clock.Elapsed.TotalSeconds;
            // For example, a frame at 1.000 s sets the next slot to about 1.0333 s, so a tick at
            // 1.010 s returns here.
            if (now < nextFrame) return;
            nextFrame = now + 1.0 / 30;

            // Elapsed time is capped at 0.1 s, so a long stall neither jumps the animation nor
            // charges a large block of free time in one go.
            float dt = (float)Math.Min(0.1, now - last);
            last = now;
            // Full-screen detection runs only every 1.5 s.
            if (now >= nextFullscreen) { fullscreen = Native.FullScreenAppRunning(); nextFullscreen = now + 1.5; }

            // Past the free allowance, the snow stops and the window goes away.
            bool locked = st.Locked;
            bool anythingOn = st.Snow || st.Lights || st.Walker || st.Sleigh;
            bool active = !locked && !fullscreen && anythingOn;

            // Ledges come from the current desktop windows and taskbars; they are recomputed at
            // most four times a second, and only while active.
            if (now >= nextLedges && active)
            {
                var w = Desktop.Windows();
                var tb = Desktop.Taskbars();
                foreach (var o in overlays) o.World.UpdateLedges(w, tb, st.Piles);
                nextLedges = now + 0.25;
            }
            if (active)
            {
                // Free time is charged only while effects actually run, so a full-screen app or
                // having every effect off pauses the allowance.
                st.UsedSeconds += dt;
                // The limit is crossed on a single tick; from then on active is false, so this
                // call happens once per crossing.
                if (st.Locked) OnTrialOver();
            }

            double renderStart = clock.Elapsed.TotalSeconds;
            foreach (var o in overlays)
            {
                // Worlds keep updating when inactive, with snow off, and wantPresent keeps a Busy
                // World drawing; neither a locked state nor a full-screen app ever presents.
                o.World.Update(dt, active && st.Snow, st);
                bool wantPresent = !locked && !fullscreen && (active || o.World.Busy);
                o.Render(wantPresent, st);
            }
            walker?.Update(dt, active && st.Walker);
            // Render time and frame count feed the optional log, which resets them each time it
            // writes.
            renderSum += clock.Elapsed.TotalSeconds - renderStart;
            frameCount++;
            Log(now, active, locked);

            if (now >= nextTop)
            {
                // Every 3 s, each window is raised back to the top.
                foreach (var o in overlays) o.KeepOnTop();
                walker?.KeepOnTop();
                nextTop = now + 3.0;
            }
            // Saves every 20 s, so if the process ends without Quit, at most about 20 s of counted
            // time goes unrecorded.
            if (now >= nextSave) { st.Save(); nextSave = now + 20; }

            // Polling happens only while locked, with a 45 s gap between requests.
            if (locked && now >= nextPoll)
            {
                nextPoll = now + 45;
                Poll();
            }
        }

        private void OnTrialOver()
        {
            st.Save();
            ShowUnlock();
        }

        private void ShowUnlock()
        {
            if (st.Unlocked) return;
            // Only one form exists at a time: it is reused while open and rebuilt once closed, and
            // FormClosed clears the reference.
            if (unlockForm == null || unlockForm.IsDisposed)
            {
                unlockForm = new UnlockForm(st, icon, code => Unlocked(code));
                unlockForm.FormClosed += (s, e) => unlockForm = null;
            }
            unlockForm.Show();
            unlockForm.Activate();
            // Setting nextPoll to zero makes the next tick poll right away, the first time the
            // form opens while locked.
            if (!lockedShown && st.Locked) { lockedShown = true; nextPoll = 0; }
        }

        private async void Poll()
        {
            // The request runs on a pool thread and the await resumes on the UI thread, so
            // Unlocked runs there; a null result, whether from no payment or from any error, waits
            // for the next poll.
            string code = await Unlock.CheckAsync(st.Device);
            if (code != null) Unlocked(code);
        }

        private void Unlocked(string code)
        {
            // The guard makes a second delivery harmless, for example a poll result arriving just
            // after a typed code was accepted.
            if (st.Unlocked) return;
            st.Code = code;
            st.Unlocked = true;
            st.Save();
            // Closing the form also clears unlockForm through its FormClosed handler.
            unlockForm?.Close();
            tray.ShowBalloonTip(5000, "Unlocked. Merry Christmas!", "Thank you! The snow, lights and Santa are yours to keep.", ToolTipIcon.Info);
            walker?.Say("Thank you! Ho ho ho!", 4);
        }

        /// <summary>
        /// Makes a check item bound to one setting: a click writes the new state and saves, and
        /// each menu opening reads the setting back into the check mark.
        /// </summary>
        private ToolStripMenuItem Item(ContextMenuStrip owner, string text, Func<bool> get, Action<bool> set)
        {
            var item = new ToolStripMenuItem(text) { CheckOnClick = true };
            item.Click += (s, e) => {
                set(item.Checked);
                st.Save();
            };
            owner.Opening += (s, e) => item.Checked = get();
            return item;
        }

        private void Quit()
        {
            // Saves first, then stops the timer before the windows close so no tick draws into a
            // closed overlay; the static system event is unhooked so it no longer calls into this
            // object.
            st.Save();
            timer.Stop();
            tray.Visible = false;
            SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            foreach (var o in overlays) o.Close();
            walker?.Close();
            ExitThread();
        }

        /// <summary>
        /// Logging is on only when this environment variable names a file.
        /// </summary>
        private static readonly string LogPath = Environment.GetEnvironmentVariable("BRIDELIX_XMAS_LOG");
        private double renderSum; private int frameCount; private double nextLog;
        private void Log(double now, bool active, bool locked)
        {
            // Writes at most once every 3 s; fps below divides the frame count by that interval.
            if (string.IsNullOrEmpty(LogPath) || now < nextLog) return;
            try
            {
                System.IO.File.AppendAllText(LogPath,
                    string.Format("{0:F1}s active={1} fullscreen={2} quns={3} locked={4} used={5:F0}s fps={6:F1} ",
                        now, active, fullscreen, Native.LastNotificationState, locked, st.UsedSeconds, frameCount / 3.0) +
                    string.Format("render={0:F1}ms ", frameCount > 0 ? renderSum / frameCount * 1000.0 : 0.0) +
                    string.Join(" ", overlays.Select(o => string.Format("[{0}x{1} s={2} {3}]", o.World.Bounds.Width, o.World.Bounds.Height, o.World.S, o.World.Stats))) +
                    string.Format(" santa=({0:F0},{1:F0}) ", walker?.FootX, walker?.FootY) +
                    string.Join(" ", overlays.Select(o => "clear=" + Ms(o.ClearTicks) + " draw=" + Ms(o.DrawTicks) + " present=" + Ms(o.PresentTicks))) +
                    Environment.NewLine);
                // Per-overlay timing counters are zeroed after each write so that each line covers
                // one interval.
                foreach (var o in overlays) o.ClearTicks = o.DrawTicks = o.PresentTicks = 0;
            }
            catch {}
            frameCount = 0; renderSum = 0;
            nextLog = now + 3;
        }

        /// <summary>
        /// Turns summed stopwatch ticks into average milliseconds per frame; for example, 300,000
        /// ticks over 30 frames at 10 MHz gives 1.0 ms.
        /// </summary>
        private string Ms(long ticks) { return frameCount > 0 ? string.Format("{0:F1}ms", ticks * 1000.0 / Stopwatch.Frequency / frameCount) : "-"; }
    }
}
