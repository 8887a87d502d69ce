/*
 * Builds the server addresses from Settings.Site and runs the two server checks, status and
 * redeem, as plain GET requests on pool threads. Both report failure on any network or HTTP error,
 * because Get turns every exception into null. Both read the reply by searching its text rather
 * than parsing JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace MimeNo
{
    /// <summary>Asks the unlock server whether this computer's payment has cleared.</summary>
    internal static class Unlock
    {
        public static string PayUrl(string device)
        {
            // The device code is escaped so it travels as a single query value.
            return Settings.Site + "/christmas/unlock?device=" + Uri.EscapeDataString(device);
        }

        public static string BrideLixUrl
        {
            get { return Settings.Site + "/get?utm_source=christmas-app&utm_medium=app"; }
        }

        public static string HomeUrl
        {
            get { return Settings.Site + "/christmas?utm_source=christmas-app&utm_medium=app"; }
        }

        /// <summary>Async check: the unlock code once the payment has gone through, else null.</summary>
        public static Task<string> CheckAsync(string device)
        {
            return Task.Run(() => {
                string body = Get(Settings.Site + "/api/christmas/status?device=" + Uri.EscapeDataString(device));
                // Looks for the compact text "unlocked":true; the same value written with spaces
                // would not match.
                if (body == null || !body.Contains("\"unlocked\":true")) return null;
                int i = body.IndexOf("\"code\":\"", StringComparison.Ordinal);
                if (i < 0) return null;
                // Skips the 8 characters of "code":" to reach the start of the value, which runs
                // up to the next quote; an empty value returns null.
                i += 8;
                int j = body.IndexOf('"', i);
                return (j > i) ? body.Substring(i, j - i) : null;
            });
        }

        public static Task<bool> RedeemAsync(string device, string code)
        {
            return Task.Run(() => {
                // The typed code is trimmed before sending, and only a reply containing "ok":true
                // counts as accepted.
                string body = Get(Settings.Site + "/api/christmas/redeem?device=" + Uri.EscapeDataString(device) + "&code=" + Uri.EscapeDataString(code.Trim()));
                return body != null && body.Contains("\"ok\":true");
            });
        }

        private static string Get(string url)
        {
            try
            {
                // TLS 1.2 is added to the allowed protocols rather than set alone, so any
                // protocols already enabled stay enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 20000;
                req.UserAgent = "MimeNo/1.0";
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        public static void Open(string url)
        {
            // Shell execute hands the address to the default handler, usually the browser; any
            // failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch {}
        }
    }
}
