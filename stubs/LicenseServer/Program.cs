// A stand-in for the app's license server, which can't be had here. It holds no keys and
// refuses every activation: POST /api/activate with no key gets 400, with any key 403
// ("invalid_key"), each as {"error": ..., "message": ...}; any other request gets 404.
// Usage: LicenseServer [prefix], default http://localhost:3015/
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public static class LicenseServer
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:3015/";
            using (Start(prefix))
            {
                Console.WriteLine("License server stand-in on " + prefix + " (refuses every key)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Answers on a background thread until the listener is closed.</summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    try { Answer(ctx); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext ctx)
        {
            var json = new JavaScriptSerializer();
            int status = 404;
            string error = "not_found", message = "Nothing here.";
            if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath == "/api/activate")
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Dictionary<string, object> data;
                try { data = json.Deserialize<Dictionary<string, object>>(body); } catch { data = null; }
                object key = null;
                if (data == null || !data.TryGetValue("key", out key) || string.IsNullOrWhiteSpace(key as string))
                { status = 400; error = "missing_key"; message = "No license key was sent."; }
                else
                { status = 403; error = "invalid_key"; message = "That license key isn't valid."; }
            }
            byte[] reply = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { ["error"] = error, ["message"] = message }));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = reply.Length;
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }
    }
}
