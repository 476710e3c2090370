/*
 * Drives a Form1 window against an AppServerProcess that each test instance starts for itself. The
 * constructor points Ui at that server's URI and then shows the window. Dispose closes the window,
 * stops the server and points Ui back at the fixed local address. Tests log in through
 * Form1.login, then call the window's syscmd_ and triggerEvent methods or push events through the
 * server's event endpoint. They poll with Ui.waitFor, since session state, status texts and menus
 * change asynchronously. xUnit builds a new instance for every test, so no window or server is
 * shared between tests.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using BWSmartClientCore;
using Xunit;

namespace JalnoVio.Tests
{
    /// <summary>
    /// Login, processes and the end of a session, against the application-server stand-in.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Its Uri is used both for logging in and, through serverEvent, for pushing events into
        /// the open session.
        /// </summary>
        AppServerProcess _server = new AppServerProcess();
        Form1 _f;

        public SessionTests()
        {
            // The configured server is set before the window exists; autoLogin and syscmd_defLogin
            // later log in without naming a URI of their own.
            Ui.useServer(_server.Uri);
            _f = Ui.show<Form1>();
        }

        public void Dispose()
        {
            // The window goes first and the server after it; the last step restores the shared
            // default address so tests in other classes do not see this instance's port.
            _f.Dispose();
            _server.Dispose();
            Ui.useServer("http://127.0.0.1:8731/");
        }

        /// <summary>
        /// Read on each use because the current session changes during a test and is null between
        /// logout and login.
        /// </summary>
        BWController Ctrl { get { return _f.getController(); } }

        /// <summary>
        /// Looks up a status item by its Name, for example siComState, which reads Online or
        /// Offline.
        /// </summary>
        string status(string name) { return Ui.find<StatusStrip>(_f, "statusStrip1").Items[name].Text; }

        ListView procList()
        {
            // Each tool strip in the left panel must hold a ToolStripControlHost, or First throws;
            // the process list is the first hosted control that is a ListView.
            return Ui.find<ToolStripContainer>(_f, "raftingContainer").LeftToolStripPanel.Controls.Cast<Control>()
                .Select(c => ((ToolStrip)c).Items.OfType<ToolStripControlHost>().First().Control).OfType<ListView>().First();
        }

        // Waits for the session's start event too: only then does the window take up its errors.
        void login(string user = "demo", string passwd = "demo")
        {
            _f.login(_server.Uri, user, passwd, string.Empty, 0);
            // The session object, the Online state and the enabled cancel button appear at
            // different times, so all three are polled together.
            Assert.True(Ui.waitFor(() => Ctrl.CurrentSession != null && status("siComState") == "Online" && Ui.item(_f, "toolStrip1", "tbCancel").Enabled));
        }

        void serverEvent(string name, string args)
        {
            // Built by string concatenation: name is quoted, but args goes in raw and must already
            // be JSON, e.g. requestData with {"Handle":1} gives
            // {"sid":<id>,"name":"requestData","args":{"Handle":1}}.
            _server.call("event", "{\"sid\":" + Ctrl.CurrentSession.SessionID + ",\"name\":\"" + name + "\",\"args\":" + args + "}");
        }

        [Fact]
        public void CommandLineLoginShowsTheSessionOnline()
        {
            login();
            Assert.Equal("Logged in: " + _server.Uri, status("siProcStatus"));
            // The session info shows the server's alias from the login configuration, followed by
            // a suffix.
            Assert.Equal("Anwendungsserver (Impressum)", status("siSessionInfo"));
            Assert.True(Ui.waitFor(() => Ui.item(_f, "toolStrip1", "tbCancel").Enabled && Ui.item(_f, "menuStrip1", "miStartOrder").Enabled));
            // Login stays disabled while a session is open; the logout test checks that it is
            // enabled again afterwards.
            Assert.False(Ui.item(_f, "menuStrip1", "miLogin").Enabled);
        }

        [Fact]
        public void LoginErrorsReachTheWindow()
        {
            _f.login(_server.Uri, "demo", "wrong", string.Empty, 0);
            // errMsg is a private instance field of BWHtmlLoginPage, so it is read by reflection;
            // if the field is renamed, GetField returns null and the lambda throws.
            Assert.True(Ui.waitFor(() => ((string)typeof(BWHtmlLoginPage).GetField("errMsg", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(_f.LoginPage)).Contains("Benutzername oder Passwort ist falsch.")));
            // A rejected password leaves no session behind.
            Assert.Null(Ctrl.CurrentSession);

            // The loopback port used here is expected to refuse the connection, which yields the
            // unreachable message and keeps the state Offline.
            _f.login("http://127.0.0.1:9/", "demo", "demo", string.Empty, 0);
            Assert.True(Ui.waitFor(() => status("siProcStatus") == "Server nicht erreichbar: http://127.0.0.1:9/"));
            Assert.Equal("Offline", status("siComState"));
        }

        [Fact]
        public void AutoLoginAndDefaultLoginUseTheConfiguredServer()
        {
            BWUser.Config.setValue(false, "autologin");
            // With autologin switched off, autoLogin reports false and opens nothing.
            Assert.False(BWLogin.autoLogin(Ctrl));
            BWUser.Config.setValue(true, "autologin");
            BWUser.Config.setValue("demo", "user");
            BWUser.Config.setValue("demo", "password");
            try
            {
                Assert.True(BWLogin.autoLogin(Ctrl));
                Assert.True(Ui.waitFor(() => status("siComState") == "Online"));
                Assert.Equal("demo", Ctrl.CurrentSession.User);
            }
            finally
            {
                // Reset in finally so that a failed assertion does not leave autologin on for
                // later tests.
                BWUser.Config.setValue(false, "autologin");
            }
            // A default login opens a second session beside the autologin one.
            _f.syscmd_defLogin("0");
            Assert.True(Ui.waitFor(() => Ctrl.CountSessions == 2));
            // The current session is now the new one, and its user is empty rather than the
            // configured demo.
            Assert.Equal(string.Empty, Ctrl.CurrentSession.User);
        }

        [Fact]
        public void ProcessesFillTheListAndTheMenuAndLeaveWhenCancelled()
        {
            login();
            // Both starts are issued without waiting in between; the later one, Kunde, becomes the
            // current process.
            _f.syscmd_startProcess("Auftrag");
            _f.syscmd_startProcess("Kunde");
            ToolStripMenuItem procs = (ToolStripMenuItem)Ui.item(_f, "menuStrip1", "procs");
            ListView list = procList();
            // The menu caption carries the process count in parentheses.
            Assert.True(Ui.waitFor(() => procs.Text == "Prozesse(2)" && list.Items.Count == 2));
            Assert.True(Ui.waitFor(() => ((ToolStripMenuItem)procs.DropDownItems[1]).Checked && !((ToolStripMenuItem)procs.DropDownItems[0]).Checked));
            // The tooltip of the cancel button names the current process by its display name,
            // Kunde 2.
            Assert.Equal("Prozess [Kunde 2] abbrechen / beenden", Ui.item(_f, "toolStrip1", "tbCancel").ToolTipText);

            // Clicking a menu entry makes that process current again.
            procs.DropDownItems[0].PerformClick();
            Assert.True(Ui.waitFor(() => ((ToolStripMenuItem)procs.DropDownItems[0]).Checked && Ctrl.CurrentSession.CurrentProc.PrcName == "Auftrag"));

            // Cancel ends the current process, which is now Auftrag, so Kunde 2 moves up to index
            // 0.
            _f.syscmd_cancel();
            Assert.True(Ui.waitFor(() => procs.Text == "Prozesse(1)" && list.Items.Count == 1 && Ctrl.CurrentSession.Procs.Count == 1));
            Assert.Equal("Kunde 2", procs.DropDownItems[0].Text);
        }

        [Fact]
        public void RequestDataContinuesTheProcessAndErrorsShowTheirMessage()
        {
            login();
            _f.syscmd_startProcess("Auftrag");
            Assert.True(Ui.waitFor(() => Ctrl.CurrentSession.Procs.Count == 1));
            // Handle 1 is taken to be the process just started, the first one in this session.
            serverEvent("requestData", "{\"Handle\":1}");
            // The server's log for the session shows that the client answered requestData with
            // continueProcess.
            Assert.True(Ui.waitFor(() => _server.call("log?sid=" + Ctrl.CurrentSession.SessionID).Contains("continueProcess")));

            // From here on, titles collects the caption of each dialog that is shown.
            var titles = Ui.answerDialogs();
            serverEvent("error", "{\"key\":\"UNKNOWN_KEY\",\"title\":\"Serverfehler\",\"msg\":\"Kaputt\"}");
            serverEvent("error", "{\"title\":\"ohne Schlüssel\"}");
            serverEvent("error", "{\"key\":\"SESSION_DIED\",\"title\":\"x\",\"msg\":\"y\"}");
            // Three errors give two dialogs: the unknown key shows its own title, the error
            // without a key shows none, and SESSION_DIED shows Verbindungsfehler instead of its
            // title x.
            Assert.True(Ui.waitFor(() => titles.Count == 2));
            Assert.Equal(new[] { "Serverfehler", "Verbindungsfehler" }, titles);
        }

        [Fact]
        public void ProcessStartedForAnUnknownProcessRegistersIt()
        {
            login();
            // These events go straight to the window, with no server involved; GSID ties each
            // event to this session.
            BWSession s = Ctrl.CurrentSession;
            // Its name is that of an image in res/, shown in the process list.
            _f.triggerEvent("processStarted", new Hashtable { { "GSID", s.GlobalID }, { "Handle", 7 }, { "Name", "Logo" }, { "DisplayName", "Fremd 7" }, { "Current", true } });
            Assert.Equal("Fremd 7", s.getProcess(7).DspName);
            Assert.Equal("Prozesse(1)", Ui.item(_f, "menuStrip1", "procs").Text);
            _f.triggerEvent("processUpdated", new Hashtable { { "GSID", s.GlobalID }, { "Handle", 7 }, { "Name", "Logo" }, { "DisplayName", "Fremd neu" }, { "Current", true } });
            // A second, identical update must not add another image.
            _f.triggerEvent("processUpdated", new Hashtable { { "GSID", s.GlobalID }, { "Handle", 7 }, { "Name", "Logo" }, { "DisplayName", "Fremd neu" }, { "Current", true } });
            Assert.Equal("Fremd neu", s.getProcess(7).DspName);
            // Images are keyed by display name, and the old key stays after the rename, so exactly
            // the two names are listed.
            Assert.Equal(new[] { "Fremd 7", "Fremd neu" }, procList().LargeImageList.Images.Keys.Cast<string>());
            // Finishing removes the process by its handle and brings the count back to 0.
            _f.triggerEvent("processFinished", new Hashtable { { "GSID", s.GlobalID }, { "Handle", 7 } });
            Assert.Null(s.getProcess(7));
            Assert.Equal("Prozesse(0)", Ui.item(_f, "menuStrip1", "procs").Text);
        }

        [Fact]
        public void LogoutBringsTheLoginPageBackAndRestartLogsInAgain()
        {
            login();
            Ctrl.requestLogout(BWSession.LogoutState.RELOGIN, null);
            // After a RELOGIN logout no session is left, and the content pane holds the login
            // WebBrowser again.
            Assert.True(Ui.waitFor(() => Ctrl.CountSessions == 0 && Ui.find<BWContentPane>(_f, "pContent").Controls[0] is WebBrowser));
            Assert.Equal("Offline", status("siComState"));
            Assert.False(Ui.item(_f, "toolStrip1", "tbCancel").Enabled);
            Assert.True(Ui.item(_f, "menuStrip1", "miLogin").Enabled);

            BWUser.Config.setValue(true, "autologin");
            BWUser.Config.setValue("demo", "user");
            BWUser.Config.setValue("demo", "password");
            try
            {
                login();
                int first = Ctrl.CurrentSession.SessionID;
                // Passing the same credentials with both flags true leads to a new session, which
                // the test checks through a different SessionID.
                _f.updateUserData("demo", "demo", true, true);
                Assert.True(Ui.waitFor(() => Ctrl.CurrentSession != null && Ctrl.CurrentSession.SessionID != first && status("siComState") == "Online"));
            }
            finally
            {
                BWUser.Config.setValue(false, "autologin");
                // save writes the reset flag, so a program started later in its own process also
                // reads autologin as off.
                BWUser.Config.save();
            }
        }

        [Fact]
        public void ServerEndsTheSessionWithItsReason()
        {
            // Dialog capture starts before login so that the message about the session's end is
            // caught.
            var titles = Ui.answerDialogs();
            login();
            // The RECYCLED reason is reported as Verbindungsabbruch.
            serverEvent("sessionFinished", "{\"Reason\":\"RECYCLED\"}");
            Assert.True(Ui.waitFor(() => Ctrl.CountSessions == 0 && titles.Contains("Verbindungsabbruch")));
            Assert.Equal("Offline", status("siComState"));

            login();
            // The server is stopped while a session is still open.
            _server.Dispose();
            // The question whether to end the session, then the message of its end.
            Assert.True(Ui.waitFor(() => Ctrl.CountSessions == 0 && titles.Count(t => t == "Verbindungsfehler") == 2));
            Assert.Equal("Offline", status("siComState"));
        }

        [Fact]
        public void ShutdownEndsTheProgramWithTheServersState()
        {
            // The password goes on the command line as Base64 of DPAPI data protected for the
            // current user.
            string pw = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes("demo"), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // The real program runs in its own process, because the end of its session ends that
            // process.
            var client = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
                string.Format("\"{0}\" {1} demo {2}", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalnoVio.exe"), _server.Uri, pw)) { UseShellExecute = false });
            // The first session of the stand-in has the id 1001.
            Assert.True(Ui.waitFor(() => { try { return _server.call("log?sid=1001") != null; } catch (System.Net.WebException) { return false; } }, 30000));
            // The client is expected to exit with the State given here, 3.
            _server.call("event", "{\"sid\":1001,\"name\":\"sessionFinished\",\"args\":{\"Reason\":\"SHUTDOWN\",\"State\":\"3\"}}");
            Assert.True(client.WaitForExit(20000));
            Assert.Equal(3, client.ExitCode);
        }
    }
}
