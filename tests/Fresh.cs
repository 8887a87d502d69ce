using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One window system and one settings store: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeNo.Tests
{
    /// <summary>Each test starts as on a computer that never ran the program. The test run has a HOME of its own
    /// (see README), so what is cleared here is only the tests' own.</summary>
    public abstract class Fresh
    {
        internal static readonly UnlockSite.Site Site;
        internal static readonly string LogPath = Path.Combine(Path.GetTempPath(), "bridelix-xmas-test-" + Process.GetCurrentProcess().Id + ".log");

        static Fresh()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Site = new UnlockSite.Site(port);
            // Settings and TrayApp read these once, so before either is first used.
            Environment.SetEnvironmentVariable("BRIDELIX_XMAS_SITE", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("BRIDELIX_XMAS_LOG", LogPath);
        }

        protected Fresh()
        {
            try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrideLix Christmas"), true); } catch {}
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\BrideLix", false);
            Settings.AutoStart = false;
        }

        internal static string SettingsFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrideLix Christmas", "settings.ini"); }
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        internal static bool Pump(Func<bool> until, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!until())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Clicks the tray menu's item, as the user does.</summary>
        internal static void Click(TrayApp app, string text)
        {
            var menu = (ContextMenuStrip)typeof(TrayApp).GetField("menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>What the window shows.</summary>
        internal static Bitmap Shot(Control c)
        {
            var bmp = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
            return bmp;
        }

        internal static int Pixels(Bitmap bmp, Rectangle area, Func<Color, bool> which)
        {
            int n = 0;
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (which(bmp.GetPixel(x, y))) n++;
            return n;
        }
    }
}
