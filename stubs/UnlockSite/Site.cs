// STAND-IN for the unlock site, a UPI payment service that can't be had here. It takes no payment: every device
// is unpaid, and only a test's own call to MarkPaid (a method, no HTTP route) can mark one paid with a code.
// Start: mono UnlockSite.exe PORT  (listens on 127.0.0.1:PORT until ended)
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;

namespace UnlockSite
{
    public sealed class Site : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> paid = new ConcurrentDictionary<string, string>();

        public Site(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) {IsBackground = true}.Start();
        }

        /// <summary>For tests only: this device has paid, and this is its code.</summary>
        public void MarkPaid(string device, string code) { paid[device] = code; }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                string device = ctx.Request.QueryString["device"] ?? "", code, body, type = "application/json";
                bool isPaid = paid.TryGetValue(device, out code);
                switch (ctx.Request.Url.AbsolutePath)
                {
                    case "/api/christmas/status":
                        body = isPaid ? "{\"unlocked\":true,\"code\":\"" + code + "\"}" : "{\"unlocked\":false}";
                        break;
                    case "/api/christmas/redeem":
                        body = "{\"ok\":" + (isPaid && ctx.Request.QueryString["code"] == code ? "true" : "false") + "}";
                        break;
                    case "/christmas/unlock":
                        body = Page("Unlock BrideLix Christmas", "Device " + device + ". This stand-in takes no payment.");
                        type = "text/html";
                        break;
                    case "/get":
                    case "/christmas":
                        body = Page("BrideLix", "This stand-in of the site takes no payment and offers no download.");
                        type = "text/html";
                        break;
                    default:
                        ctx.Response.StatusCode = 404;
                        body = "not found";
                        break;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = type + "; charset=utf-8";
                try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); } catch {}
            }
        }

        private static string Page(string title, string text)
        {
            return "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><h1>" +
                WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
        }

        public void Dispose() { listener.Close(); }

        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            using (new Site(port))
            {
                Console.WriteLine("Unlock-site stand-in (takes no payment) on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
