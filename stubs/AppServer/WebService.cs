// Stand-in for the application server, the web front-end server and the controller service (not available here): started by start.sh and by the tests on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace AppServer
{
    /// <summary>The web front-end server of hybrid mode: pre-authentication, update progress, pages.</summary>
    class WebService
    {
        readonly Dictionary<string, string> users;
        readonly Dictionary<string, int> updateCalls = new Dictionary<string, int>();
        readonly object gate = new object();
        string lastCookie = "";

        public WebService(Dictionary<string, string> users) { this.users = users; }

        static Reply Page(string title) => new Reply(200,
            $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
            $"<body><h1>{title}</h1><p>AppServer stand-in</p></body></html>\n") { Type = "text/html; charset=utf-8" };

        public Reply Handle(HttpListenerRequest req, string body)
        {
            string path = req.Url.AbsolutePath;
            bool post = req.HttpMethod == "POST";
            if (!post && path == "/lastcookie")
                lock (gate)
                    return new Reply(200, lastCookie) { Type = "text/plain; charset=utf-8" };
            lock (gate)
                lastCookie = req.Headers["Cookie"] ?? "";

            if (post && path == "/authcheck")
            {
                JObject o = JObject.Parse(body);
                string usr = (string)o["usr"] ?? "", pwd = (string)o["pwd"] ?? "", mfa = (string)o["mfasec"];
                if (usr == "fail500")
                    return new Reply(500, "{\"error\":\"INTERNAL\"}");
                if (!users.TryGetValue(usr, out string expected) || expected != pwd)
                    return new Reply(403, "{\"error\":\"BAD_CREDENTIALS\"}").With("delay", "3");
                if (!string.IsNullOrEmpty(mfa) && mfa != "123456")
                    return new Reply(401, "{\"error\":\"BAD_MFA_CODE\"}");
                return new Reply(200, "{\"ok\":true}").With("updrgroup", "default");
            }
            if (post && path == "/update")
            {
                string usr = req.QueryString["usr"] ?? "";
                int n;
                lock (gate)
                    updateCalls[usr] = (updateCalls.TryGetValue(usr, out n) ? n : 0) + 1;
                return new Reply(200, "{\"ok\":true}").With("upd-progress", Math.Min(100, n * 25).ToString());
            }
            if (!post && path == "/getServerDetails")
            {
                // the query is "sid=..&host_address&version&services": the wanted details are value-less keys
                string[] parts = req.Url.Query.TrimStart('?').Split('&');
                var all = new JObject { ["host_address"] = "127.0.0.1", ["version"] = "1.0", ["services"] = new JArray("web") };
                var wanted = parts.Where(p => all[p] != null).ToList();
                var o = new JObject { ["sid"] = Uri.UnescapeDataString(parts.FirstOrDefault(p => p.StartsWith("sid="))?.Substring(4) ?? "") };
                foreach (var prop in all.Properties())
                    if (wanted.Count == 0 || wanted.Contains(prop.Name)) o[prop.Name] = prop.Value;
                return new Reply(200, o.ToString(Newtonsoft.Json.Formatting.None));
            }
            if (!post && (path == "/" || path == "/index.html"))
                return Page("JalnoVio start page");
            if (!post && path == "/SwitchSession.html")
                return Page("SwitchSession");
            return new Reply(404, "{\"error\":\"NOT_FOUND\"}");
        }
    }
}
