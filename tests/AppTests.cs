using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MimeNo.Tests
{
    public class AppTests : Fresh
    {
        [Fact]
        public void FirstRunSavesANewDeviceCodeAndQuitEndsIt()
        {
            var app = new TrayApp();
            Assert.Contains("device=CG-", File.ReadAllText(SettingsFile));
            Assert.True(Application.OpenForms.OfType<Overlay>().Any());
            Click(app, "Quit");
            Assert.False(Application.OpenForms.OfType<Overlay>().Any());
            Assert.False(Settings.Load().FirstRun);
        }

        [Fact]
        public void LogWritesALineWithFpsFlakesAndSanta()
        {
            File.Delete(LogPath);
            var app = new TrayApp();
            Assert.True(Pump(() => File.Exists(LogPath), 5));
            Click(app, "Quit");
            string line = File.ReadAllLines(LogPath)[0];
            Assert.Matches(@"active=True fullscreen=False .*fps=.* s=1 flakes=\d+ ledges=1 .*santa=\(\d+,\d+\) clear=.* draw=.* present=", line);
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
            Settings.AutoStart = true;
            Assert.True(Settings.AutoStart);
            Assert.NotNull(Registry.GetValue(run, "BrideLix Christmas", null));
            Settings.AutoStart = false;
            Assert.Null(Registry.GetValue(run, "BrideLix Christmas", null));
        }

        [Fact]
        public void EveryChoiceComesBackAfterARestart()
        {
            var st = Settings.Load();
            st.Snow = st.Piles = st.Lights = st.Sleigh = st.Walker = false;
            st.Amount = 3;
            st.UsedSeconds = 123.7;
            st.Code = "XMAS-42";
            st.Save();
            var back = Settings.Load();
            Assert.False(back.Snow || back.Piles || back.Lights || back.Sleigh || back.Walker || back.FirstRun);
            Assert.Equal(3, back.Amount);
            Assert.Equal(st.Device, back.Device);
            Assert.Equal(123, back.UsedSeconds);
            Assert.Equal("XMAS-42", back.Code);
            Assert.True(back.Unlocked);
        }

        [Fact]
        public void FreeTimeRunsOutAndStaysUsedAfterRestartEditAndDelete()
        {
            var st = Settings.Load();
            st.UsedSeconds = Settings.FreeSeconds - 61;
            Assert.False(st.Locked);
            Assert.Equal(2, st.MinutesLeft);
            st.UsedSeconds = Settings.FreeSeconds;
            Assert.True(st.Locked);
            Assert.Equal(0, st.MinutesLeft);
            st.Save();
            Assert.True(Settings.Load().Locked);
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace("used=900", "used=0"));
            Assert.True(Settings.Load().Locked);               // the registry keeps the larger count
            File.Delete(SettingsFile);
            var again = Settings.Load();
            Assert.True(again.Locked);
            Assert.Equal(st.Device, again.Device);
        }

        [Fact]
        public void LockedAppShowsUnlockScreenAndUnlocksByItselfOncePaid()
        {
            var st = Settings.Load();
            st.UsedSeconds = Settings.FreeSeconds;
            st.Save();
            Assert.Null(Unlock.CheckAsync(st.Device).Result);
            var app = new TrayApp();
            var form = Application.OpenForms.OfType<UnlockForm>().Single();
            Site.MarkPaid(st.Device, "SNOW-2026");
            Assert.True(Pump(() => form.IsDisposed, 10));
            var back = Settings.Load();
            Assert.True(back.Unlocked);
            Assert.Equal("SNOW-2026", back.Code);
            Click(app, "Quit");
        }

        [Fact]
        public void TypedCodeIsCheckedByTheSite()
        {
            var st = Settings.Load();
            string unlocked = null;
            Icon icon;
            using (var s = typeof(TrayApp).Assembly.GetManifestResourceStream("tree.ico")) icon = new Icon(s);
            using (var form = new UnlockForm(st, icon, code => unlocked = code))
            {
                form.Show();
                var box = form.Controls.OfType<TextBox>().Single();
                var button = form.Controls.OfType<Button>().Single(b => b.Text == "Unlock");
                System.Func<string, bool> says = text => form.Controls.OfType<Label>().Any(l => l.Text == text);

                box.Text = "AB1";
                button.PerformClick();
                Assert.True(says("Type the code exactly as you received it."));

                Site.MarkPaid(st.Device, "GOOD-CODE");
                box.Text = "WRONG-CODE";
                button.PerformClick();
                Assert.True(Pump(() => says("That code didn't work for this computer. Check it, and that you're online."), 10));
                Assert.Null(unlocked);

                box.Text = " GOOD-CODE ";
                button.PerformClick();
                Assert.True(Pump(() => unlocked != null, 10));
                Assert.Equal("GOOD-CODE", unlocked);
            }
        }

        [Fact]
        public void PayPageAndBrideLixLinkAreTheSitesPages()
        {
            using (var web = new WebClient())
            {
                Assert.StartsWith(Settings.Site + "/christmas/unlock?device=CG-", Unlock.PayUrl(Settings.Load().Device));
                Assert.Contains("CG-TEST", web.DownloadString(Unlock.PayUrl("CG-TEST")));
                Assert.StartsWith(Settings.Site + "/get", Unlock.BrideLixUrl);
                Assert.Contains("BrideLix", web.DownloadString(Unlock.BrideLixUrl));
            }
        }
    }
}
