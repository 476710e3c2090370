/*
 * Tests the classic main window: menus, toolbar, system commands, hot keys, window behaviour,
 * playback and unhandled errors. ExitForm swaps in a controller whose shutdown only counts calls,
 * so exit paths can run without ending the test process. xUnit creates and disposes a new
 * MenuTests for each test, so every test gets its own app server and window. Effects are checked
 * through the server's per-session command log (posted), screenshot files in the log folder,
 * window bounds and menu items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BWSmartClientCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalnoVio.Tests
{
    /// <summary>
    /// A main window whose controller counts the shutdowns in place of ending the test run.
    /// </summary>
    class ExitForm : Form1
    {
        class Ctrl : BWController
        {
            public int Shutdowns;
            public Ctrl(BWControllerUIIfc ui) : base(ui) { }
            /// <summary>
            /// Counts instead of ending the program, so Shutdowns tells how often the exit logic
            /// reached shutdown.
            /// </summary>
            public override void shutdown() { Shutdowns++; }
        }

        public int Shutdowns { get { return ((Ctrl)_uiCtrl).Shutdowns; } }

        /// <summary>
        /// The form gets its controller through this override, so _uiCtrl is always a Ctrl and the
        /// cast in Shutdowns holds.
        /// </summary>
        protected override BWController createController(BWContentPane view) { return new Ctrl(this); }
    }

    /// <summary>
    /// Menus, toolbar and system commands, hot keys, window behaviour, playback and unhandled errors.
    /// </summary>
    public class MenuTests : IDisposable
    {
        AppServerProcess _server = new AppServerProcess();
        ExitForm _f = Ui.show<ExitForm>();
        /// <summary>
        /// login overwrites this with the real session id. The playback test never calls login, so
        /// its posted checks look in session 1001.
        /// </summary>
        int _sid = 1001;

        public void Dispose()
        {
            // Iterates a copy of the session list while disposing each session's COM client, then
            // disposes the form and finally the server.
            foreach (BWSession s in _f._uiCtrl.Sessions.ToArray()) s.disposeComClient();
            _f.Dispose();
            _server.Dispose();
        }

        void login()
        {
            _f.login(_server.Uri, "demo", "demo", string.Empty, 0);
            // Login counts as done only when a session exists and the toolbar's tbCancel is
            // enabled.
            Assert.True(Ui.waitFor(() => _f._uiCtrl.CurrentSession != null && Ui.item(_f, "toolStrip1", "tbCancel").Enabled));
            _sid = _f._uiCtrl.CurrentSession.SessionID;
        }

        /// <summary>
        /// Waits until the stand-in has the command in the session's log.
        /// </summary>
        bool posted(string cmd, params string[] args)
        {
            // Builds the expected entry as compact JSON, for example
            // {"cmd":"startProcess","args":["Auftrag"]}, and searches the raw log text for it. The
            // server must therefore write entries in the same compact form and key order. It waits
            // up to 10 s.
            string entry = new JObject { ["cmd"] = cmd, ["args"] = new JArray(args) }.ToString(Formatting.None);
            return Ui.waitFor(() => _server.call("log?sid=" + _sid).Contains(entry), 10000);
        }

        static int screenShots()
        {
            return Directory.GetFiles(BWRuntime.LogDir, "screenshot_*.png").Length;
        }

        [Fact]
        public void MenuAndToolbarEntriesRunTheirCommands()
        {
            login();
            Ui.item(_f, "toolStrip1", "tbStart").PerformClick();
            Ui.item(_f, "menuStrip1", "miServerInfo").PerformClick();
            Ui.item(_f, "menuStrip1", "miReload").PerformClick();
            Assert.True(posted("startProcess", "Auftrag") && posted("showServerInfo") && posted("HTML_RELOAD"));

            _f.Bounds = new Rectangle(10, 20, 700, 500);
            Ui.item(_f, "menuStrip1", "miFrameBounds").PerformClick();
            // miFrameBounds moves the window from any bounds to 100,100 with size 1024×700.
            Assert.True(Ui.waitFor(() => _f.Bounds == new Rectangle(100, 100, 1024, 700)));

            int shots = screenShots();
            Ui.item(_f, "menuStrip1", "miScreenShot").PerformClick();
            // One click must add exactly one screenshot file.
            Assert.Equal(shots + 1, screenShots());
        }

        [Fact]
        public void CtrlShiftF3ReplacesTheLoginPageWithTheDefaultPage()
        {
            BWLoginPageIfc page = _f.LoginPage;
            Control pane = Ui.find<BWContentPane>(_f, "pContent").Controls[0];
            // Returning true means the key was handled. The old content control is disposed, a new
            // login page replaces the old one, and the content pane then holds a single
            // WebBrowser.
            Assert.True(BWHotKeyHook.process(_f, pane, Keys.Control | Keys.Shift | Keys.F3));
            Assert.True(pane.IsDisposed);
            Assert.NotSame(page, _f.LoginPage);
            Assert.IsType<WebBrowser>(Ui.find<BWContentPane>(_f, "pContent").Controls.Cast<Control>().Single());
        }

        [Fact]
        public void CloseButtonRunsTheExitLogic()
        {
            _f.Close();
            // Closing runs the exit logic once. The form stays undisposed because the overridden
            // shutdown ends nothing.
            Assert.Equal(1, _f.Shutdowns);
            Assert.False(_f.IsDisposed);
        }

        [Fact]
        public void PlaybackFileRunsItsCommandsOnceTheWindowShows()
        {
            string file = Path.Combine(Ui.UserHome, "play.txt");
            // The playback file holds a comment line, a login at this test's server, a process
            // start, a screenshot and exit. The program runs under mono with -pm pointing at the
            // file and must exit with 0 within 60 s. The exit logs out with SHUTDOWN.
            File.WriteAllLines(file, new[] { "# played by BWAutoClient", "login " + _server.Uri + " demo demo", "startProcess Auftrag", "syscmd:screenShot()", "syscmd:exit()" });
            int shots = screenShots();
            Process p = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"-pm={1}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalnoVio.exe"), file)) { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            Assert.True(posted("startProcess", "Auftrag") && posted("logout", "SHUTDOWN"));
            Assert.Equal(shots + 1, screenShots());
        }

        [Fact]
        public void UnhandledErrorsShowAMessageAndAreLogged()
        {
            // Collects the titles of dialogs shown during the test. start is the log length
            // beforehand, so only this test's log text is searched.
            List<string> titles = Ui.answerDialogs();
            MethodInfo onThread = typeof(Program).GetMethod("Application_ThreadException", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo onDomain = typeof(Program).GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static);
            long start = File.Exists(BWLog.LogFile) ? new FileInfo(BWLog.LogFile).Length : 0;
            onThread.Invoke(null, new object[] { null, new ThreadExceptionEventArgs(new ObjectDisposedException("gone")) });
            // An ObjectDisposedException shows no dialog and is not logged.
            Assert.Empty(titles);
            onThread.Invoke(null, new object[] { null, new ThreadExceptionEventArgs(new InvalidOperationException("kaputt")) });
            onDomain.Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new ArgumentException("weg"), true) });
            // A non-exception error object is still shown and logged, under "FATAL" followed by
            // its text.
            onDomain.Invoke(null, new object[] { null, new UnhandledExceptionEventArgs("kein Fehlerobjekt", false) });
            Assert.Equal(new[] { "Achtung", "Achtung", "Achtung" }, titles);
            string log = File.ReadAllText(BWLog.LogFile).Substring((int)start);
            Assert.DoesNotContain("gone", log);
            Assert.Contains("FATAL ThreadException" + Environment.NewLine + "System.InvalidOperationException: kaputt", log);
            Assert.Contains("FATAL Unhandled Exception" + Environment.NewLine + "System.ArgumentException: weg", log);
            Assert.Contains("FATAL kein Fehlerobjekt" + Environment.NewLine, log);
        }

        [Fact]
        public void MethodArgumentsStayStringsExceptTrueAndFalse()
        {
            // Arguments are split on commas and trimmed. "true" and "false", in any case, become
            // bools; everything else stays a string, such as "1.25" and "0".
            BWMethod m = BWMethod.parse("syscmd:toggleTool(BWClientConsole, true, miTool)", null);
            Assert.Equal("toggleTool", m.Name);
            Assert.Equal(new object[] { "BWClientConsole", true, "miTool" }, m.ArgsArray);
            Assert.Equal(new object[] { "1.25", "miScale125" }, BWMethod.parse("syscmd:setScale(1.25,miScale125)", null).ArgsArray);
            Assert.Equal(new object[] { false, "0" }, BWMethod.parse("syscmd:x(False, 0)", null).ArgsArray);
            Assert.Empty(BWMethod.parse("syscmd:gc()", null).ArgsArray);
            // A command without parentheses yields only its name.
            Assert.Equal("exit", BWMethod.parse("syscmd:exit", null).Name);
        }

        static bool[] scaleChecks(Form1 f)
        {
            return new[] { "miScale100", "miScale125", "miScale150" }.Select(n => ((ToolStripMenuItem)Ui.item(f, "menuStrip1", n)).Checked).ToArray();
        }

        [Fact]
        public void SetScaleChecksOnlyItsItemAndTheNextWindowKeepsIt()
        {
            Assert.Equal(new[] { true, false, false }, scaleChecks(_f));
            try
            {
                // Only the chosen scale item is checked, and the factor becomes 1.5. A new window
                // shows the same check. The finally block resets the scale to 1.0 so other tests
                // start unscaled.
                _f.syscmd_setScale("1.5", "miScale150");
                Assert.Equal(new[] { false, false, true }, scaleChecks(_f));
                Assert.Equal(1.5f, BWSubsys.USER_SCALE_FACTOR);
                _f.Dispose();
                _f = Ui.show<ExitForm>();
                Assert.Equal(new[] { false, false, true }, scaleChecks(_f));
            }
            finally
            {
                BWUser.updateScale("1.0");
            }
        }

        [Fact]
        public void ProcessMenuCountsItsTopLevelProcesses()
        {
            ToolStripItem procs = Ui.item(_f, "menuStrip1", "procs");
            // Processes with Level 0 count as top-level. The Level 1 process 3 is not counted, so
            // two creations at level 0 give "Prozesse(2)".
            Func<int, int, Hashtable> proc = (h, level) => new Hashtable { { "GSID", "G1" }, { "Handle", h }, { "Name", "Auftrag" }, { "Level", level } };
            _f.triggerEvent("processCreated", proc(1, 0));
            _f.triggerEvent("processCreated", proc(2, 0));
            _f.triggerEvent("processCreated", proc(3, 1));
            Assert.Equal("Prozesse(2)", procs.Text);
            _f.triggerEvent("processFinished", proc(1, 0));
            Assert.Equal("Prozesse(1)", procs.Text);
            // Only the last parentheses hold the count.
            procs.Text = "Prozesse (alle)(1)";
            _f.triggerEvent("processFinished", proc(2, 0));
            Assert.Equal("Prozesse (alle)(0)", procs.Text);
        }

        [Fact]
        public void F5PostsAReloadOnlyWithASession()
        {
            Message f5 = Message.Create(_f.Handle, Win32.WM_KEYDOWN, (IntPtr)(int)Keys.F5, IntPtr.Zero);
            // Without a session, F5 is not consumed. After login it is consumed and posts
            // HTML_RELOAD, while F6 is never consumed.
            Assert.False(_f.PreFilterMessage(ref f5));
            login();
            Assert.True(_f.PreFilterMessage(ref f5));
            Assert.True(posted("HTML_RELOAD"));
            Message f6 = Message.Create(_f.Handle, Win32.WM_KEYDOWN, (IntPtr)(int)Keys.F6, IntPtr.Zero);
            Assert.False(_f.PreFilterMessage(ref f6));
            // Without a login page the page hot key is not used.
            Assert.False(BWHotKeyHook.process(_f, null, Keys.Control | Keys.Shift | Keys.F3));
        }

        [Fact]
        public void ExitEndsAtOnceWithoutSessionsElseAfterTheirLogout()
        {
            // With no session, exit shuts down at once.
            _f.syscmd_exit();
            Assert.Equal(1, _f.Shutdowns);

            login();
            // With a session, exit first logs out with SHUTDOWN and shuts down only after the
            // session count drops to 0, giving the second shutdown.
            _f.syscmd_exit();
            Assert.True(posted("logout", "SHUTDOWN"));
            Assert.True(Ui.waitFor(() => _f.Shutdowns == 2 && _f._uiCtrl.CountSessions == 0));

            // fastexit: the close button logs out and ends without waiting.
            _f.Dispose();
            _f = Ui.show<ExitForm>();
            login();
            // fastexit is switched on only around Close, and the finally block switches it off
            // even if Close throws. The fresh form then shows one shutdown along with the SHUTDOWN
            // logout.
            BWLAF.Default.setValue(true, "dialog", "fastexit");
            try
            {
                _f.Close();
            }
            finally
            {
                BWLAF.Default.setValue(false, "dialog", "fastexit");
            }
            Assert.Equal(1, _f.Shutdowns);
            Assert.True(posted("logout", "SHUTDOWN"));
        }
    }
}
