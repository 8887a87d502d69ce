/*
 * Keeps the app's options, its free-time counter, a per-computer device code and any unlock code,
 * stored in two places: as key=value lines in a settings file under the roaming application-data
 * folder, and as values under a current-user registry key. Load reads the file first, then fills
 * gaps from the registry and keeps the larger used-time count of the two. If neither store had a
 * device code, Load then creates one. Save writes both stores and swallows every error, so a
 * failed write leaves the in-memory values untouched. The start-with-Windows property is separate
 * and reads or writes the Run key on each access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MimeNo
{
    /// <summary>Saved state: where the settings file lives, the 15-minute free allowance,
    /// the code that proves this computer has paid, and Start-with-Windows.</summary>
    internal sealed class Settings
    {
        /// <summary>
        /// The folder is named after the Run entry name, so the settings folder and the startup
        /// entry share one name.
        /// </summary>
        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunName); }
        }
        private static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        public bool Snow = true;
        public bool Piles = true;
        public bool Lights = true;
        public bool Sleigh = true;
        public bool Walker = true;
        /// <summary>
        /// Load clamps any stored value into 1..3; for example, a stored 7 becomes 3 and a stored 0
        /// becomes 1.
        /// </summary>
        public int Amount = 2;          // 1..3 = Light, Medium, Heavy

        /// <summary>A stable random code so the paid unlock can find this computer again.</summary>
        public string Device = "";
        /// <summary>
        /// Unlock code from the server or typed by the user; empty means none is stored.
        /// </summary>
        public string Code = "";
        /// <summary>Seconds of the free allowance already used.</summary>
        public double UsedSeconds;
        public bool Unlocked;
        /// <summary>
        /// Load sets this when the settings file is missing or the registry has no device value;
        /// TrayApp then saves once and shows a welcome balloon.
        /// </summary>
        public bool FirstRun;

        public const int FreeSeconds = 15 * 60;
        public const string Price = "\u20b949";
        /// <summary>
        /// Base address for every server call, taken from an environment variable when one is set;
        /// the trailing slash is trimmed so paths starting with a slash can be appended.
        /// </summary>
        public static readonly string Site =
            (Environment.GetEnvironmentVariable("BRIDELIX_XMAS_SITE") ?? "https://snow-unlock.example").TrimEnd('/');

        private const string RegPath = @"Software\BrideLix\Christmas";
        private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "BrideLix Christmas";

        /// <summary>
        /// True only when no unlock is recorded and the counter has reached 900 seconds; being
        /// unlocked overrides any amount of used time.
        /// </summary>
        public bool Locked { get { return !Unlocked && UsedSeconds >= FreeSeconds; } }

        public int MinutesLeft
        {
            // Rounds up to whole minutes: with 899.5 s used, 0.5 s remain and show as 1 minute;
            // once past the allowance the negative result is held at 0.
            get { return Math.Max(0, (int)Math.Ceiling((FreeSeconds - UsedSeconds) / 60.0)); }
        }

        public static Settings Load()
        {
            var s = new Settings();
            var kv = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        // Lines without '=', or that start with it, are skipped; a later duplicate
                        // key overwrites an earlier one; the split is at the first '=', so a value
                        // may itself contain '='.
                        int i = line.IndexOf('=');
                        if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                else s.FirstRun = true;
            }
            catch {}

            // A flag is true only for the exact text 1; any other stored value reads as false, and
            // a missing key keeps the default.
            Func<string, bool, bool> flag = (k, d) =>
            {
                string v; return kv.TryGetValue(k, out v) ? v == "1" : d;
            };
            s.Snow = flag("snow", true);
            s.Piles = flag("piles", true);
            s.Lights = flag("lights", true);
            s.Sleigh = flag("sleigh", true);
            s.Walker = flag("walker", true);
            int amt; string a;
            if (kv.TryGetValue("amount", out a) && int.TryParse(a, out amt)) s.Amount = Math.Max(1, Math.Min(3, amt));
            // TryGetValue sets Device to null when the key is missing; the registry step treats
            // null like empty, and the end of Load replaces a still-empty value.
            kv.TryGetValue("device", out s.Device);
            string u;
            // Parsed with the invariant culture to match how Save writes it; if parsing fails,
            // TryParse leaves 0 here.
            if (kv.TryGetValue("used", out u)) double.TryParse(u, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s.UsedSeconds);
            // Like Device, Code becomes null when the key is missing; it is turned back into an
            // empty string near the end of Load.
            kv.TryGetValue("code", out s.Code);

            try
            {
                // CreateSubKey opens the key or creates it, so even the first run leaves an empty
                // key behind.
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    object v = k.GetValue("u");
                    // The larger of the two used-time counts wins, so lowering the count in only
                    // one store has no effect.
                    if (v is int) s.UsedSeconds = Math.Max(s.UsedSeconds, (int)v);
                    if (string.IsNullOrEmpty(s.Device))
                        s.Device = k.GetValue("d") as string ?? "";
                    if (string.IsNullOrEmpty(s.Code))
                        s.Code = k.GetValue("k") as string ?? "";
                    // A missing device value in the registry marks a first run even when the
                    // settings file exists.
                    if (k.GetValue("d") == null) s.FirstRun = true;
                }
            }
            catch {}

            // A new code is made only when neither store held one; the next Save writes it to
            // both.
            if (string.IsNullOrEmpty(s.Device)) s.Device = NewDeviceCode();
            s.Code = s.Code ?? "";
            s.Unlocked = s.Code.Length > 0;
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // used is written as whole seconds with the fraction dropped; for example, 123.9
                // is stored as 123.
                File.WriteAllLines(FilePath, new[] {
                    "snow=" + (Snow?1:0), "piles=" + (Piles?1:0), "lights=" + (Lights?1:0),
                    "sleigh=" + (Sleigh?1:0), "walker=" + (Walker?1:0), "amount=" + Amount,
                    "device=" + Device,
                    "used=" + ((int)UsedSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "code=" + Code });
            }
            catch {}
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // Stored as a DWORD, which Load reads back as an int.
                    k.SetValue("u", (int)UsedSeconds, RegistryValueKind.DWord);
                    k.SetValue("d", Device);
                    // An empty code is never written, so a code already in the registry is kept.
                    if (Code.Length > 0) k.SetValue("k", Code);
                }
            }
            catch {}
        }

        public static bool AutoStart
        {
            get
            {
                // Reads as on only when the Run key exists and has a value under the app's name;
                // any registry error reads as off.
                try { using (var k = Registry.CurrentUser.OpenSubKey(RunPath)) return k != null && k.GetValue(RunName) != null; }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(RunPath))
                    {
                        // The executable path is quoted so paths with spaces start correctly;
                        // turning the option off deletes the value and does not fail when it is
                        // already absent.
                        if (value) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                        else k.DeleteValue(RunName, false);
                    }
                }
                catch {}
            }
        }

        private static string NewDeviceCode()
        {
            // 31 symbols, leaving out 0, 1, I, L and O.
            const string alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
            var bytes = new byte[6];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new System.Text.StringBuilder("CG-");
            // Each random byte picks a symbol by remainder, giving the prefix plus six characters;
            // for example, byte 200 gives 200 % 31 = 14, the symbol G.
            foreach (byte b in bytes) sb.Append(alphabet[b % alphabet.Length]);
            return sb.ToString();
        }
    }
}
