// Stand-in for the application server, the web front-end server and the controller service (not available here): started by start.sh and by the tests on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AppServer
{
    /// <summary>A response: status, body, content type and extra headers.</summary>
    class Reply
    {
        public int Status;
        public string Body, Type = "application/json; charset=utf-8";
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public Reply(int status, string body) { Status = status; Body = body; }
        public Reply With(string name, string value) { Headers.Add(new KeyValuePair<string, string>(name, value)); return this; }
    }

    static class Program
    {
        static readonly ManualResetEvent stop = new ManualResetEvent(false);
        static readonly object outLock = new object();

        public static void Log(string line)
        {
            lock (outLock)
                try { Console.Out.WriteLine(line); Console.Out.Flush(); } catch (Exception) { } // stdout may be closed
        }

        const string Usage = "usage: mono AppServer.exe [--port=8731] [--webport=8732] [--pipe=VipWebPipe] " +
            "[--users=demo:demo,admin:admin] [--nopipe] [--stop-after=SECONDS] [--ignore-stdin]";

        static int Main(string[] argv)
        {
            var opt = new Dictionary<string, string> { ["port"] = "8731", ["webport"] = "8732", ["pipe"] = "VipWebPipe",
                ["users"] = "demo:demo,admin:admin", ["stop-after"] = "0", ["nopipe"] = null, ["ignore-stdin"] = null };
            var users = new Dictionary<string, string>();
            int port, webPort;
            double stopAfter;
            try
            {
                foreach (string a in argv)
                {
                    string[] kv = a.StartsWith("--") ? a.Substring(2).Split(new[] { '=' }, 2) : new[] { "" };
                    if (!opt.ContainsKey(kv[0]) || (kv.Length == 2) == (opt[kv[0]] == null)) throw new ArgumentException(a);
                    opt[kv[0]] = kv.Length == 2 ? kv[1] : "";
                }
                port = int.Parse(opt["port"]);
                webPort = int.Parse(opt["webport"]);
                stopAfter = double.Parse(opt["stop-after"], System.Globalization.CultureInfo.InvariantCulture);
                foreach (string pair in opt["users"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    users[pair.Split(':')[0]] = pair.Substring(pair.IndexOf(':') + 1); // "user:password"
            }
            catch (Exception ex) { Console.Error.WriteLine("AppServer: bad argument " + ex.Message + "\n" + Usage); return 2; }
            bool noPipe = opt["nopipe"] != null;
            var app = new AppService(users);
            var web = new WebService(users);
            HttpListener appListener, webListener;
            try { appListener = Listen(port); webListener = Listen(webPort); }
            catch (Exception ex) { Console.Error.WriteLine("AppServer: cannot listen: " + ex.Message); return 1; }
            StartThread("app http", () => Serve(appListener, "app", app.Handle));
            StartThread("web http", () => Serve(webListener, "web", web.Handle));
            var pipeUp = new ManualResetEvent(noPipe);
            if (!noPipe)
                StartThread("pipe", () => PipeService.Run(opt["pipe"], stop, pipeUp));
            pipeUp.WaitOne(5000); // so that a client may connect right after the ready line
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            if (opt["ignore-stdin"] == null)
                StartThread("stdin", () =>
                {
                    try { while (Console.In.ReadLine() != null) { } } catch (Exception) { }
                    stop.Set(); // stdin closed: the starter is gone
                });

            Log($"AppServer ready port={port} webport={webPort} pipe={(noPipe ? "none" : opt["pipe"])}");
            stop.WaitOne(stopAfter > 0 ? TimeSpan.FromSeconds(stopAfter) : Timeout.InfiniteTimeSpan);
            stop.Set();
            Log("AppServer stopping");
            try { appListener.Close(); webListener.Close(); } catch (Exception) { }
            PipeService.Close();
            return 0;
        }

        static HttpListener Listen(int port)
        {
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            l.Start();
            return l;
        }

        static void StartThread(string name, ThreadStart body) => new Thread(body) { IsBackground = true, Name = name }.Start();

        /// <summary>Accepts requests until the listener is closed; each one is answered on the thread pool.</summary>
        static void Serve(HttpListener l, string tag, Func<HttpListenerRequest, string, Reply> handler)
        {
            while (!stop.WaitOne(0))
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx, tag, handler));
            }
        }

        static void Answer(HttpListenerContext ctx, string tag, Func<HttpListenerRequest, string, Reply> handler)
        {
            Reply r;
            try
            {
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    r = handler(ctx.Request, sr.ReadToEnd());
            }
            catch (Exception ex) { r = new Reply(400, "{\"error\":\"BAD_REQUEST\",\"message\":" + Newtonsoft.Json.JsonConvert.ToString(ex.Message) + "}"); }
            Log($"{tag} {ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {r.Status}");
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(r.Body ?? "");
                ctx.Response.StatusCode = r.Status;
                ctx.Response.ContentType = r.Type;
                r.Headers.ForEach(h => ctx.Response.AppendHeader(h.Key, h.Value));
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            catch (Exception ex) { Log($"{tag} response failed: {ex.Message}"); }
        }
    }
}
