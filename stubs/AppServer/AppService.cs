// Stand-in for the application server, the web front-end server and the controller service (not available here): started by start.sh and by the tests on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AppServer
{
    /// <summary>The application server: login, commands, long-polled events, command log.</summary>
    class AppService
    {
        class Proc { public int Handle, Step = 1; public string Name; public DateTime Start; }

        class Session
        {
            public long Sid;
            public string Gsid, Cookie;
            public readonly List<JObject> Events = new List<JObject>();
            public readonly JArray Log = new JArray();
            public readonly List<Proc> Procs = new List<Proc>();
            public int NextHandle = 1, Current; // Current: handle of the current process, 0 = none
            public bool Ended;                  // set once a sessionFinished event was delivered
        }

        readonly Dictionary<string, string> users;
        readonly Dictionary<long, Session> sessions = new Dictionary<long, Session>();
        readonly object gate = new object(); // guards all sessions; pulsed when an event is queued
        long nextSid = 1001;

        public AppService(Dictionary<string, string> users) { this.users = users; }

        static Reply Json(int status, JToken body) => new Reply(status, body.ToString(Newtonsoft.Json.Formatting.None));
        static Reply Error(int status, string code) => Json(status, new JObject { ["error"] = code });
        static Reply Ok() => Json(200, new JObject { ["ok"] = true });

        public Reply Handle(HttpListenerRequest req, string body)
        {
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod == "POST" && (path == "/login" || path == "/cmd" || path == "/event"))
            {
                JObject o = JObject.Parse(body);
                if (path == "/login") return Login(o);
                lock (gate)
                {
                    if (!sessions.TryGetValue((long?)o["sid"] ?? 0, out Session s) || s.Ended) return Error(404, "SESSION_DIED");
                    if (path == "/cmd") Command(s, (string)o["cmd"] ?? "", (o["args"] as JArray)?.Select(t => (string)t ?? "").ToArray() ?? new string[0]);
                    else Queue(s, (string)o["name"] ?? throw new ArgumentException("name missing"), (o["args"] as JObject) ?? new JObject());
                    return Ok();
                }
            }
            if (req.HttpMethod != "GET") return Error(404, "NOT_FOUND");
            long sid = long.Parse(req.QueryString["sid"] ?? "0");
            if (path == "/events") return Events(sid);
            if (path == "/log")
                lock (gate) // also for ended sessions, so tests can see the logout
                    return sessions.TryGetValue(sid, out Session s) ? Json(200, s.Log) : Error(404, "SESSION_DIED");
            return Error(404, "NOT_FOUND");
        }

        Reply Login(JObject o)
        {
            // An empty user name is the server's default login (syscmd:defLogin), with no password.
            string expected = "";
            if ((string)o["user"] != "" && !users.TryGetValue((string)o["user"] ?? "", out expected)) return Error(403, "UNKNOWN_USER");
            if (expected != ((string)o["password"] ?? "")) return Error(403, "INVALID_PASSWD");
            byte[] rnd = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            Session s;
            lock (gate)
            {
                s = new Session { Sid = nextSid++ };
                s.Gsid = "G" + s.Sid;
                s.Cookie = "JSESSIONID=" + BitConverter.ToString(rnd).Replace("-", "");
                sessions[s.Sid] = s;
                Queue(s, "sessionStarted", new JObject());
            }
            return Json(200, new JObject { ["sid"] = s.Sid, ["gsid"] = s.Gsid, ["cookie"] = s.Cookie,
                ["params"] = new JObject { ["bw_srvnm"] = "AppServer", ["sessionCookie"] = s.Cookie } })
                .With("Set-Cookie", s.Cookie + "; Path=/");
        }

        /// <summary>Caller holds the gate. Puts GSID and SessionID in front of args if absent.</summary>
        void Queue(Session s, string name, JObject args)
        {
            if (args["SessionID"] == null) args.AddFirst(new JProperty("SessionID", s.Sid));
            if (args["GSID"] == null) args.AddFirst(new JProperty("GSID", s.Gsid));
            s.Events.Add(new JObject { ["name"] = name, ["args"] = args });
            Monitor.PulseAll(gate);
        }

        void Queue(Session s, string name, Proc p) => Queue(s, name, new JObject
        {
            ["Handle"] = p.Handle, ["Name"] = p.Name, ["DisplayName"] = p.Name + " " + p.Handle, ["Level"] = 0,
            ["Current"] = p.Handle == s.Current, ["Details"] = "Prozess " + p.Name, ["CurrentStep"] = "Schritt " + p.Step,
            ["StartTime"] = p.Start.ToString("yyyy-MM-ddTHH:mm:ss"), ["MasterHandle"] = 0, ["Context"] = "classic"
        });

        /// <summary>Caller holds the gate. Records the command, then acts on the few known ones.</summary>
        void Command(Session s, string cmd, string[] args)
        {
            s.Log.Add(new JObject { ["cmd"] = cmd, ["args"] = new JArray(args) });
            string a0 = args.Length > 0 ? args[0] : "";
            Proc p = int.TryParse(a0, out int h) ? s.Procs.FirstOrDefault(x => x.Handle == h) : null;
            Proc prev = s.Procs.FirstOrDefault(x => x.Handle == s.Current);
            switch (cmd)
            {
                case "startProcess":
                    s.Procs.Add(p = new Proc { Handle = s.NextHandle++, Name = a0, Start = DateTime.Now });
                    s.Current = p.Handle;
                    Queue(s, "processCreated", p);
                    Queue(s, "processStarted", p);
                    if (prev != null) Queue(s, "processUpdated", prev);
                    break;
                case "selectProcess" when p != null:
                    s.Current = p.Handle;
                    Queue(s, "processUpdated", p);
                    if (prev != null && prev != p) Queue(s, "processUpdated", prev);
                    break;
                case "cancelProcess" when p != null:
                case "closeProcess" when p != null:
                    s.Procs.Remove(p);
                    Proc last = s.Procs.LastOrDefault();
                    if (p == prev) s.Current = last?.Handle ?? 0;
                    Queue(s, "processFinished", p);
                    if (p == prev && last != null) Queue(s, "processUpdated", last);
                    break;
                case "back" when p != null:
                case "continueProcess" when p != null:
                    p.Step = Math.Max(1, p.Step + (cmd == "back" ? -1 : 1));
                    Queue(s, "processUpdated", p);
                    break;
                case "logout":
                    var fin = new JObject { ["Reason"] = a0.Length > 0 ? a0 : "RELOGIN" };
                    if (args.Length > 1) fin["State"] = args[1];
                    Queue(s, "sessionFinished", fin);
                    break;
            }
        }

        /// <summary>Long poll: waits up to 1.5 s. A delivered sessionFinished ends the session.</summary>
        Reply Events(long sid)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(1500);
            lock (gate)
            {
                if (!sessions.TryGetValue(sid, out Session s) || s.Ended) return Error(404, "SESSION_DIED");
                int left;
                while (s.Events.Count == 0 && !s.Ended && (left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0)
                    Monitor.Wait(gate, left);
                if (s.Ended) return Error(404, "SESSION_DIED"); // another poll took the final events
                var list = new JArray(s.Events);
                s.Events.Clear();
                s.Ended = list.Any(e => (string)e["name"] == "sessionFinished");
                return Json(200, list);
            }
        }
    }
}
