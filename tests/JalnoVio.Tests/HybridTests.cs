/*
 * Tests the hybrid front end, where a browser page drives the controller. HybridForm records every
 * status call its controller makes. HybridServer starts a local app server and points the start
 * parameters and login hosts at it, and the class fixture builds it before any test controller
 * reads StartParams. The tests log in, switch modes, send the page's vip calls and call the
 * browser handlers directly. They check the outcome three ways: the strings in Seen, the scripts
 * the browser was asked to run, and the server's per-session command log, read by logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using BWSmartClientCore;
using CefSharp;
using CefSharp.WinForms;
using CefSharp.WinForms.Handler;
using Newtonsoft.Json.Linq;
using Xunit;
using Key = JalnoVio.StartParams.ParamKey;

namespace JalnoVio.Tests
{
    // The hybrid window, keeping what its controller tells it.
    internal class HybridForm : FormHybrid, BWControllerUIIfc
    {
        /// <summary>
        /// One entry per UI call, in call order, prefixed "busy", "idle", "status", "error" or
        /// "login". Every access locks the list, so a test polling it through Ui.waitFor reads a
        /// consistent list while entries are added.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        void see(string s) { lock (Seen) Seen.Add(s); }
        public bool saw(string s) { lock (Seen) return Seen.Contains(s); }
        /// <summary>
        /// These members hide the base methods with new. Because the class lists BWControllerUIIfc
        /// again, C# maps the interface to these public methods, so calls the controller makes
        /// through the interface are recorded before they are passed on.
        /// </summary>
        public new void setBusy(string t) { see("busy " + t); base.setBusy(t); }
        public new void setIdle() { see("idle"); base.setIdle(); }
        public new void setProcStatus(string t) { see("status " + t); base.setProcStatus(t); }
        public new void showConnectionError(string t) { see("error " + t); base.showConnectionError(t); }
        public new void handleLoginError(BWError.Code c) { see("login " + c); base.handleLoginError(c); }
        /// <summary>
        /// The cast throws InvalidCastException if the form's controller is of any other kind.
        /// </summary>
        public BWHybridController Ctrl { get { return (BWHybridController)getController(); } }
        public ChromiumWebBrowser Browser { get { return Ctrl.Browser; } }
        /// <summary>
        /// Returns a copy taken under the browser's lock, so an assertion can index or enumerate it
        /// while new scripts arrive.
        /// </summary>
        public List<string> Scripts { get { lock (Browser.Scripts) return Browser.Scripts.ToList(); } }
    }

    // The stand-in with a pipe of its own; the start parameters (set before the controller reads
    // them) make it the offline front end, and the online one nowhere.
    public sealed class HybridServer : IDisposable
    {
        /// <summary>
        /// The name includes the current process id so that separate test runs on one machine use
        /// distinct names. The same string goes into the pipe parameter below.
        /// </summary>
        internal readonly AppServerProcess App = new AppServerProcess("JalnoVioHybrid" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Reads StartParams' private static map by reflection so tests can set parameters
        /// directly. The map is process-wide, so a value set here stays until it is overwritten;
        /// with() sets keys back to null.
        /// </summary>
        internal static Dictionary<Key, string> Params = (Dictionary<Key, string>)typeof(StartParams)
            .GetField("paramMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        /// <summary>
        /// The field initializer runs before the constructor body, so this holds the configured
        /// connection mode before it is forced to "offline". Dispose writes it back.
        /// </summary>
        readonly string _conmode = BWConfig.Com.getValue("online", "conmode");

        public HybridServer()
        {
            // The online URL is loopback port 9. The test that switches to online mode expects
            // exactly this address in the "nicht erreichbar" error.
            Params[Key.url] = "http://127.0.0.1:9/";
            Params[Key.urlOffline] = App.WebUri;
            Params[Key.pipe] = "JalnoVioHybrid" + Process.GetCurrentProcess().Id;
            Params[Key.pinghost] = "127.0.0.1";
            Params[Key.logcef] = "file";
            BWConfig.Com.setValue("offline", "conmode");
            // Rewrites every host entry of the login document to the app server's Uri, so
            // whichever host a login picks reaches this server.
            foreach (System.Xml.XmlNode h in XMLUtils.selectNodes(BWLogin.Default.DocElement, "hosts", "host"))
                h.InnerText = App.Uri;
        }

        public void Dispose()
        {
            BWConfig.Com.setValue(_conmode, "conmode");
            App.Dispose();
        }
    }

    /// <summary>
    /// With IClassFixture, xUnit builds one HybridServer before the first test of this class and
    /// shares it with all of them.
    /// </summary>
    public class HybridTests : IClassFixture<HybridServer>
    {
        readonly HybridServer _srv;

        public HybridTests(HybridServer s) { _srv = s; }

        // initLogin is what the login page's load calls (under Mono the page never loads).
        static HybridForm start(string last = "idle")
        {
            // The form is created first, then initLogin is called. start waits until the last
            // recorded call equals last ("idle" by default); passing null skips the wait.
            HybridForm f = Ui.show<HybridForm>();
            f.Ctrl.initLogin();
            Assert.True(last == null || Ui.waitFor(() => f.Seen.Last() == last));
            return f;
        }

        HybridForm login(string user, string last = "idle")
        {
            HybridForm f = start(last);
            f.login(_srv.App.Uri, user, user, "", 0);
            // The "Hybrid-Modus aktiv" status is what marks a completed hybrid login in these
            // tests.
            Assert.True(Ui.waitFor(() => f.saw("status Hybrid-Modus aktiv")));
            return f;
        }

        int scLogin(HybridForm f, string user, string mfa = "")
        {
            // Unlike login, this calls the controller directly with the password "demo" for every
            // user. It returns the status code, which the tests expect to be 0 on success and -1
            // on refusal.
            return f.Ctrl.scLogin(_srv.App.Uri, user, "demo", "", 0, 60000, false, "", "", "", mfa, null);
        }

        static void close(HybridForm f)
        {
            f.Ctrl.resetAppService();
            f.Dispose();
        }

        static void with(Key k, string v, Action a)
        {
            HybridServer.Params[k] = v;
            // The finally block resets the key even when an assertion inside a() throws, so later
            // tests don't inherit it. It resets to null, not to the earlier value.
            try { a(); } finally { HybridServer.Params[k] = null; }
        }

        bool logged(BWSession s, string cmd, params string[] args)
        {
            // Polls the server's log for this session and parses it as a JSON array. It looks for
            // an entry whose cmd equals cmd and whose args match args in order. For example,
            // logged(s, "print", "50", "x") matches {"cmd":"print","args":["50","x"]}. It gives up
            // after 5 s.
            return Ui.waitFor(() => JArray.Parse(_srv.App.call("log?sid=" + s.SessionID))
                .Any(c => (string)c["cmd"] == cmd && c["args"].Select(a => (string)a).SequenceEqual(args)), 5000);
        }

        static object vip(BWHybridScripter sc, string action, params object[] kv)
        {
            var map = new Dictionary<string, object> { { "Action", action } };
            // kv holds key/value pairs. For example, vip(sc, "GoHome") sends only {Action:
            // GoHome}, while "Handle", 50 adds Handle: 50. An odd count throws
            // IndexOutOfRangeException at the last key.
            for (int i = 0; i < kv.Length; i += 2) map[(string)kv[i]] = kv[i + 1];
            return sc.vipCall(map);
        }

        [Fact]
        public void HybridLoginPassesThePreAuthenticationAndLoadsTheFrontEndWithTheSession()
        {
            HybridForm f = login("admin");
            // Seen[1] is the second recorded call: starting the app server comes right after the
            // first call.
            Assert.Equal("busy Applikations-Server wird gestartet...", f.Seen[1]);
            // Substring(5) strips "busy ". The database update busy messages must come in 25 %
            // steps and before the authentication message.
            Assert.Equal(new[] { "Datenbank-Update: 0 %", "Datenbank-Update: 25 %", "Datenbank-Update: 50 %", "Datenbank-Update: 75 %", "Authentifizierung am System..." },
                f.Seen.Where(x => x.StartsWith("busy Datenbank-Update: ") || x.StartsWith("busy Auth")).Select(x => x.Substring(5)));
            BWSession s = f.Ctrl.CurrentSession;
            // lastcookie returns the cookie the server last received, so this shows that loading
            // the front end sent the session cookie.
            Assert.Equal(s.SessionCookie, new WebClient().DownloadString(_srv.App.WebUri + "lastcookie"));
            // The page must first register the vip client and only then receive Hybrid.login with
            // user, password and session id.
            Assert.Equal("Hybrid.registerVipClient()", f.Scripts[0]);
            Assert.StartsWith("Hybrid.login(\"admin\",\"admin\",\"" + s.SessionID + "\",\"\",", f.Scripts[1]);
            Assert.Contains(s.SessionCookie, f.Scripts[1]);
            close(f);

            // Second round: a wrong password shows the error and a 3-second wait countdown. The
            // 8000 ms timeout covers that countdown down to "(Wartezeit: 0 sec)" and the final
            // idle.
            f = start();
            f.login(_srv.App.Uri, "demo", "wrong", "", 0);
            Assert.True(f.saw("error Ungültiger Benutzername bzw. Passwort") && f.saw("busy Wartezeit: 3 sec"));
            Assert.True(Ui.waitFor(() => f.saw("busy (Wartezeit: 0 sec)") && f.Seen.Last() == "idle", 8000));
            close(f);
        }

        [Fact]
        public void LoginChecksTheAppServerStateAndThePreAuthentication()
        {
            HybridForm f = Ui.show<HybridForm>();
            // initLogin has not run yet, so the app server has not been started and scLogin is
            // refused with -1.
            Assert.Equal(-1, scLogin(f, "demo"));
            Assert.Equal("error Der Applikations-Server startet noch, bitte erneut versuchen", f.Seen.Last());
            Assert.False(f.Ctrl.exitRequest(0, ""));
            // A modal dialog before the browser is there.
            f.Ctrl.openDialog(new BWDialog("d1", "Dialog", new Panel()) { modal = true }, new Size(200, 100), null, null);
            f.Ctrl.DlgContainer.closeDialog("d1");
            f.Ctrl.initLogin();
            Assert.True(Ui.waitFor(() => f.Seen.Last() == "idle"));
            // An autoload user starts the server itself, after initLogin's start too, and logs in.
            Assert.Equal(0, scLogin(f, "autoload-x"));
            Assert.True(Ui.waitFor(() => f.saw("login UNKNOWN_USER")));
            // An MFA code is given only here, and "000000" is refused as a bad authorization code.
            Assert.Equal(-1, scLogin(f, "demo", "000000"));
            Assert.True(f.saw("login PREAUTH_BAD_MFA_CODE") && f.saw("error Ungültiger Authorisierungs-Code"));
            Assert.Equal(-1, scLogin(f, "fail500"));
            Assert.True(f.saw("login SYS_BAD_UPDATE_CHECKER_RESPONSE") && f.saw("error Benutzername bzw. Passwort kann nicht verifiziert werden"));
            // In online mode the login targets the port-9 URL. The mode is set back to offline
            // before the assertion so that a failing assertion still leaves the later steps
            // offline.
            BWConfig.Com.setValue("online", "conmode");
            Assert.Equal(-1, scLogin(f, "demo"));
            BWConfig.Com.setValue("offline", "conmode");
            Assert.True(f.saw("login SYS_WEB_APP_SERVER_UNREACHABLE") && f.saw("error VIPWeb-Server (http://127.0.0.1:9/) ist nicht erreichbar"));
            close(f);

            // The server starts only from a startup file found in a startup folder.
            with(Key.checkstartupfile, "JalnoVio.exe", () =>
            {
                // With checkstartupfile set, start waits for the APP_SERVER_ISSUE error instead of
                // idle. scLogin then keeps reporting the same error.
                f = start("error " + BWHybridController.Msg.APP_SERVER_ISSUE);
                Assert.True(f.saw("login SYS_WEB_APP_SERVER_DOWN"));
                Assert.Equal(-1, scLogin(f, "demo"));
                Assert.Equal("error " + BWHybridController.Msg.APP_SERVER_ISSUE, f.Seen.Last());
                close(f);
            });
            with(Key.appsmode, "ignore", () =>
            {
                // The null argument skips waiting for idle. With appsmode "ignore", neither the
                // server start message nor any database update message may appear.
                f = login("demo", null);
                Assert.False(f.saw("busy Applikations-Server wird gestartet...") || f.Seen.Any(x => x.StartsWith("busy Datenbank-Update")));
                close(f);
            });
        }

        [Fact]
        public void SwitchToModeLogsInAgainAtTheChosenHost()
        {
            HybridForm f = login("demo");
            int sid = f.Ctrl.CurrentSession.SessionID;
            f.Ctrl.switchToMode("Online");
            // A switch request spelled "Online" ends in a login BAD_STATE report.
            Assert.True(Ui.waitFor(() => f.saw("login BAD_STATE")));

            // Clearing Seen makes the next wait match only this switch's status, not the one left
            // by the first login.
            lock (f.Seen) f.Seen.Clear();
            f.Ctrl.switchToMode("offline");
            Assert.True(Ui.waitFor(() => f.saw("status Hybrid-Modus aktiv")));
            Assert.Equal("offline", BWConfig.Com.getValue("", "conmode"));
            Assert.Contains("setBusy('Wechsel wird durchgeführt, etwas Geduld bitte...')", f.Scripts);
            Assert.StartsWith("Hybrid.login(\"demo\",\"demo\",\"" + f.Ctrl.CurrentSession.SessionID + "\"", f.Scripts.Last());
            // A new session id shows the switch logged in again instead of reusing the session.
            Assert.NotEqual(sid, f.Ctrl.CurrentSession.SessionID);
            close(f);
        }

        [Fact]
        public void VipCallsOfThePageDriveTabsViewportSessionAndPrograms()
        {
            HybridForm f = login("demo");
            BWHybridScripter sc = f.Ctrl.Scripter;
            BWSession s = f.Ctrl.CurrentSession;

            // The sid given by the page is reported back by getWebServerInfo, as the string "77".
            vip(sc, "SessionEstablished", "Sid", 77);
            Assert.StartsWith("{\"sid\":\"77\",\"host_address\"", f.Ctrl.getWebServerInfo());
            vip(sc, "ProcessCreated", "Handle", 50, "Name", "web.K", "DisplayName", "Kunden", "MasterHandle", -1, "GSID", s.GlobalID);
            // The tab script carries "bfive", the process name, handle, display name and false, in
            // that order.
            Assert.Contains("TabBar.addProcessItem(\"bfive\", \"web.K\", 50, \"Kunden\", false)", f.Scripts);

            vip(sc, "SwitchToClassic", "Handle", 50, "Blank", false, "Display", "Kunden", "ClassicHandle", 7);
            // SwitchToClassic makes the server select ClassicHandle 7, and the page records 7 as
            // the sub process of tab 50.
            Assert.True(logged(s, "selectProcess", "7") && f.Scripts.Contains("TabBar.updateSubProcess(50, 7)"));
            sc.addToolbarItem("a.png", "c", "tbX", "cmd", 1, "tip");
            // Every toolbar argument is quoted, including the number 1.
            Assert.Contains("ToolBar.addItem(\"a.png\",\"c\",\"tbX\",\"cmd\",\"1\",\"tip\")", f.Scripts);
            vip(sc, "ExecClassicCmd", "Name", "print", "Args", new object[] { "x" }, "Pid", 50);
            // In the logged command, the Pid comes before the Args: print 50 x.
            Assert.True(logged(s, "print", "50", "x"));
            vip(sc, "GoHome");
            Assert.True(logged(s, "displaceSession") && f.Scripts.Contains("Hybrid.home()"));

            vip(sc, "RequestFullScreen", "State", true, "Cbx", "fs");
            Assert.Contains("bkg://vipcap0t.png", f.Scripts.Last());
            sc.bgImageReady();
            Assert.Equal("BSession.emit(\"fs\", true)", f.Scripts.Last());

            vip(sc, "SwitchToWeb", "Handle", 50, "Blank", true, "Display", "K2");
            // With Blank true, the main content is emptied and the tab label changes to the new
            // display name.
            Assert.True(logged(s, "nop") && f.Scripts.Contains("$('#main-content').empty();") && f.Scripts.Contains("TabBar.updateProcessLabel(50, \"K2\")"));
            vip(sc, "ProcessTerminated", "Handle", 50);
            // Termination removes both the tab and the process from the session.
            Assert.True(f.Scripts.Contains("TabBar.removeProcessItem(50)") && s.getProcess(50) == null);
            vip(sc, "StartProcess", "Name", "Kunden", "Args", new object[] { "a", 1 });
            Assert.True(logged(s, "startProcess", "Kunden", "a", "1") && f.Scripts.Contains("BBusy.waiting(BBusy.L2)"));

            // Starts sh sleeping for 30 s and returns its pid, which is emitted through the CbPid
            // callback "p". KillProgram ends the program, and the CbExit callback "e" follows
            // asynchronously, so it is waited for.
            int pid = (int)vip(sc, "ExecProgram", "Name", "sh", "Args", new object[] { "-c", "sleep 30" }, "CbPid", "p", "CbExit", "e");
            Assert.Contains("BSession.emit(\"p\", " + pid + ")", f.Scripts);
            vip(sc, "KillProgram", "Pid", pid);
            Assert.True(Ui.waitFor(() => f.Scripts.Any(x => x.StartsWith("BSession.emit(\"e\", "))));
            Assert.False((bool)vip(sc, "IsProgInstalled", "Name", "editor"));
            Assert.True((bool)vip(sc, "CheckConnect"));
            vip(sc, "SetProgress", "Val", 40);
            Assert.Equal(40, ((ToolStripProgressBar)Ui.item(f, "statusStrip1", "ProgBar")).Value);
            vip(sc, "Print");
            vip(sc, "OpenWindow", "src", "http://127.0.0.1/x");
            Assert.True(f.Browser.PrintCount == 1 && f.Scripts.Last() == "window.open(\"http://127.0.0.1/x\")");

            // CloseSessions logs out with RELOGIN and clears the current session. A later
            // ProcessCreated without a GSID still adds a tab.
            vip(sc, "CloseSessions");
            Assert.True(logged(s, "logout", "RELOGIN") && f.Scripts.Contains("Hybrid.logout()"));
            Assert.True(Ui.waitFor(() => f.Ctrl.CurrentSession == null));
            vip(sc, "ProcessCreated", "Handle", 51, "Name", "web.L", "DisplayName", "Lager", "MasterHandle", -1);
            Assert.Contains("TabBar.addProcessItem(\"bfive\", \"web.L\", 51, \"Lager\", false)", f.Scripts);
            close(f);
        }

        /// <summary>
        /// Implements the CefSharp request, callback, SSL info, browser, host and download-callback
        /// interfaces, plus a WinForms message filter, in one object. Got records each answer in
        /// order: the allow flag, "path dialog", "close", or the message id. Dispose sets
        /// IsDisposed so tests can wait until a handler has released the callback.
        /// </summary>
        class Fake : IRequest, IRequestCallback, ISslInfo, IBrowser, IBrowserHost, IBeforeDownloadCallback, IMessageFilter
        {
            public string Url { get; set; }
            public X509Certificate2 X509Certificate { get; set; }
            public bool IsPopup => true;
            public bool HasDocument => false;
            public bool IsDisposed { get; set; }
            public List<object> Got = new List<object>();
            public IBrowserHost GetHost() => this;
            public void CloseBrowser(bool force) { Got.Add("close"); }
            public void Continue(bool allow) { Got.Add(allow); }
            public void Continue(string path, bool dialog) { Got.Add(path + " " + dialog); }
            public void Dispose() { IsDisposed = true; }
            public bool PreFilterMessage(ref Message m) { Got.Add(m.Msg); return true; }
        }

        // The handler that the scheme's factory given to Cef makes for url.
        static Stream scheme(string name, string url, CefReturnValue expected = CefReturnValue.Cancel)
        {
            // Finds the custom scheme registered in Cef.Settings and creates its handler. It runs
            // ProcessRequestAsync for url and asserts the return value: Cancel by default for
            // schemes that only launch something, Continue where content is served. It returns the
            // handler's stream.
            var h = (ResourceHandler)Cef.Settings.CefCustomSchemes.Single(c => c.SchemeName == name).SchemeHandlerFactory.Create(null, null, name, null);
            Assert.Equal(expected, h.ProcessRequestAsync(new Fake { Url = url }, null));
            return h.Stream;
        }

        // Under Mono, Process.Start of a name that is no file runs the program of that name on the
        // PATH: each name is made such a program; started(n) answers those that ran.
        static void programs(string[] names, Action<Func<int, string[]>> a)
        {
            string dir = Path.Combine(Path.GetTempPath(), "jv-" + Guid.NewGuid()), path = Environment.GetEnvironmentVariable("PATH");
            foreach (string f in names.Select(n => Path.Combine(dir, n)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // Each script only creates "<its path>.ran", so a marker file's presence shows
                // that the program ran.
                File.WriteAllText(f, "#!/bin/sh\ntouch '" + f + ".ran'\n");
            }
            Process.Start("chmod", "-R +x " + dir).WaitForExit();
            // Keeps the order of names, so a result can be compared with an array given in the
            // same order.
            Func<string[]> ran = () => names.Where(x => File.Exists(Path.Combine(dir, x) + ".ran")).ToArray();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            // started(n) waits up to 3 s for at least n markers and then returns whatever ran,
            // leaving the check to the caller. The finally block restores PATH and removes the
            // directory even when the action fails.
            try { a(n => { Ui.waitFor(() => ran().Length >= n, 3000); return ran(); }); }
            finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(dir, true); }
        }

        [Fact]
        public void BrowserHandlersServeSchemesPopupsCertificatesDownloadsKeysAndConsole()
        {
            HybridForm f = login("demo");
            // The URI lowercases the name: res/Locked.png is found all the same.
            Assert.Equal(new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "Locked.png")).Size, new Bitmap(scheme("res", "res://Locked", CefReturnValue.Continue)).Size);
            // The bkg scheme serves the cached screen image: a 3×2 bitmap goes in and must come
            // back with the same size.
            ScreenCache.set(new Bitmap(3, 2));
            Assert.Equal(new Size(3, 2), new Bitmap(scheme("bkg", "bkg://vipcap1t.png", CefReturnValue.Continue)).Size);

            // mailto: needs a receiver; sysbrowser: and sysbrowser popups open only http(s).
            string[] run = { "mailto:a@b.de?subject=Hallo&body=Text", "mailto:c@d.de", "http://127.0.0.1:8/x", "https://127.0.0.1:8/y", "http://127.0.0.1:8/p" };
            // Three extra names are made into programs that must not run. After waiting for the
            // five expected ones, the equality also shows none of the extras had started by then.
            programs(run.Concat(new[] { "mailto:?subject=Ohne", "file://127.0.0.1:8/z", "ftp://127.0.0.1:8/z" }).ToArray(), started =>
            {
                foreach (string u in new[] { "mailto://x?receiver=a@b.de&subject=Hallo&body=Text", "mailto://x?receiver=c@d.de", "mailto://x?subject=Ohne", "mailto://x" })
                    scheme("mailto", u);
                foreach (string u in new[] { "http//127.0.0.1:8/x", "https//127.0.0.1:8/y", "file//127.0.0.1:8/z", "ftp//127.0.0.1:8/z", "x" })
                    scheme("sysbrowser", "sysbrowser://" + u);
                // A popup targeting "sysbrowser" is cancelled in CEF, with its http URL run
                // outside it; a file URL is neither run nor opened. Any other target name
                // continues as a CEF popup.
                Func<string, string, PopupCreation> popup = (u, n) => f.Browser.LifeSpanHandler.BeforePopupCreated(f.Browser, null, null, u, n, null, true, null);
                Assert.Equal(new[] { PopupCreation.Cancel, PopupCreation.Cancel, PopupCreation.Continue },
                    new[] { popup("http://127.0.0.1:8/p", "sysbrowser"), popup("file://127.0.0.1:8/z", "sysbrowser"), popup("http://127.0.0.1:8/q", "_blank") });
                Assert.Equal(run, started(run.Length));
            });

            // A self-signed certificate passes only where system/usercerts allows UntrustedRoot.
            var ssl = new Fake { X509Certificate = new X509Certificate2(Convert.FromBase64String(
                "MIIBBTCBsAIBATANBgkqhkiG9w0BAQsFADANMQswCQYDVQQDDAJqdjAgFw0wMDAxMDEwMDAwMDBaGA8yMTAwMDEwMTAwMDAwMFowDTELMAkGA1UEAwwCanYwXDANBgkqhkiG9w0BAQEFAANLADBIAkEAwTAvBRa2VtJVlGXWxsMBQwA7yi1r9WMGw8J6r3Ohug8TiGxm35ZmaQ5ifhPih6XiL0OYZV1vFrS9+eoBb0Lp3QIDAQABMA0GCSqGSIb3DQEBCwUAA0EAGiWcfFwBy36ZfVLIkW4vn/CyCpgQ6w5Mse7qo3lg0KxlcNwWTNw4flKJpVDxyVj5DN/feA6QNAk6KCt7zZrafA==")) };
            // Each call passes a new callback, waits up to 5 s for the handler to dispose it, and
            // returns its single Continue answer, or null on timeout.
            Func<CefErrorCode, object> cert = code =>
            {
                var cb = new Fake();
                f.Browser.RequestHandler.OnCertificateError(f.Browser, null, code, "https://127.0.0.1/", ssl, cb);
                return Ui.waitFor(() => cb.IsDisposed, 5000) ? cb.Got.Single() : null;
            };
            Assert.Equal(false, cert(CefErrorCode.CertAuthorityInvalid));
            BWSubsys.Default.setValue("UntrustedRoot", "system", "usercerts");
            // With UntrustedRoot allowed, an invalid-authority error is accepted but a generic
            // failure is still refused. The setting is then put back to NoError.
            Assert.Equal(new object[] { true, false }, new[] { cert(CefErrorCode.CertAuthorityInvalid), cert(CefErrorCode.Failed) });
            BWSubsys.Default.setValue("NoError", "system", "usercerts");

            var dl = new Fake();
            f.Browser.DownloadHandler.OnBeforeDownload(f.Browser, dl, new DownloadItem { SuggestedFileName = "a.txt" }, dl);
            foreach (string file in new[] { "/tmp/a.pdf", "/tmp/a.txt" })
                f.Browser.DownloadHandler.OnDownloadUpdated(f.Browser, dl, new DownloadItem { FullPath = file }, null);
            // The download continues under the suggested name with the dialog shown. Of the two
            // updates, only one leads to CloseBrowser.
            Assert.Equal(new object[] { "a.txt True", "close" }, dl.Got);

            // The controller sets no keyboard handler: it is tried on the browser as it is.
            var keys = new CefSharpKeyboardHandler();
            var filter = new Fake();
            bool shortcut = true;
            Application.AddMessageFilter(filter);
            // The filter is added only around this call: pressing 0x41 returns true, and the
            // filter receives exactly one WM_KEYDOWN.
            Assert.True(keys.OnPreKeyEvent(f.Browser, null, KeyType.RawKeyDown, 0x41, 0, CefEventFlags.None, false, ref shortcut));
            Application.RemoveMessageFilter(filter);
            Assert.Equal(new object[] { (int)WM.KEYDOWN }, filter.Got);
            Clipboard.SetText("Kunde");
            // Releasing Ctrl with 0x46 starts a find for the clipboard text.
            keys.OnKeyEvent(f.Browser, null, KeyType.KeyUp, 0x46, 0, CefEventFlags.ControlDown, false);
            Assert.Equal("Kunde", f.Browser.FindText);

            f.Browser.OnConsoleMessage(new ConsoleMessageEventArgs { Level = LogSeverity.Error, Message = "kaputt", Source = "app.js", Line = 7 });
            // The fixture set logcef to "file", so console errors go to the log as "CEF ERROR
            // [source:line]:" followed by the message on the next line.
            Assert.Contains("CEF ERROR [app.js:7]:\nkaputt", File.ReadAllText(BWLog.LogFile));
            close(f);
        }

        [Fact]
        public void TabLabelsToolbarItemsAndHistory()
        {
            ChromiumWebBrowser wb = new ChromiumWebBrowser("about:blank");
            // The scripter here has a null first argument and a bare browser, so only its script
            // output is checked.
            BWHybridScripter sc = new BWHybridScripter(null, wb);
            Func<int, int, BWPrcInfo> prc = (h, m) => new BWPrcInfo(new System.Collections.Hashtable { { "Handle", h }, { "MasterHandle", m } });
            // Quotes are dropped from the label, giving "Ein sehr langer Name". A process with
            // MasterHandle other than -1 labels its master's tab, so prc(6, 2) updates tab 2. With
            // maxtablen 8, the first 8 characters "Ein sehr" get "..." appended.
            sc.updateProcessTabLabel(prc(5, -1), "Ein 'sehr' \"langer\" Name");
            with(Key.maxtablen, "8", () => sc.updateProcessTabLabel(prc(6, 2), "Ein 'sehr' \"langer\" Name"));
            // disabled gives 'disabled' true; on and off give 'checked' true and false. A string
            // id is quoted, but the numeric string "13" is written bare like the int 12.
            sc.updateToolbarItem("tbSave", BWHybridScripter.TbiState.disabled);
            sc.updateToolbarItem(12, BWHybridScripter.TbiState.on);
            sc.updateToolbarItem("13", BWHybridScripter.TbiState.off);
            Assert.Equal(new[]
            {
                "TabBar.updateProcessLabel(5, \"Ein sehr langer Name\")", "TabBar.updateProcessLabel(2, \"Ein sehr...\")",
                "ToolBar.updateItem(\"tbSave\",'disabled',true)", "ToolBar.updateItem(12,'checked',true)",
                "ToolBar.updateItem(13,'checked',false)"
            }, wb.Scripts);

            BWHybridHistory hist = new BWHybridHistory();
            // An empty history pops null.
            Assert.Null(hist.pop());
            foreach (var pi in new[] { prc(1, -1), prc(2, -1), prc(3, 2), prc(4, -1) })
                hist.push(pi);
            // After pushing handles 1, 2, 3 (master 2) and 4, pop returns 3. Removing handle 2
            // then leaves getSize 1, and isEmpty answers true.
            Assert.Equal(3, hist.pop().ProcessHandle);
            hist.remove(prc(2, -1));
            Assert.True(hist.getSize() == 1 && hist.isEmpty());
            hist.push(prc(5, -1));
            // toTop with handle 1 still leaves 5 to be popped first.
            hist.toTop(prc(1, -1));
            Assert.Equal(5, hist.pop().ProcessHandle);
        }
    }
}
