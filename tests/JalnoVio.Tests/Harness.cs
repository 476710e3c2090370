/*
 * Sets up the UI tests: when the assembly loads, XDG_CONFIG_HOME is pointed at a temp folder named
 * after this process, and the tests run one at a time because they share one main window and
 * static globals. Ui builds and shows a Form1, pumps its message loop with waitFor until a
 * condition holds, and uses a timer to answer message boxes that open during a test.
 * AppServerProcess starts AppServer.exe under mono on two fresh ports, blocks until the server
 * prints its ready line, and then drains its output on a background thread until it is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BWSmartClientCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognizes this attribute by its full name, so declaring it here lets init run
    /// as a module initializer even where the runtime library has no such type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace JalnoVio.Tests
{
    /// <summary>
    /// Runs the tests against a user folder of their own and the window code on the test thread.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// The process id keeps separate test runs apart; the folder is only named here, not
        /// created.
        /// </summary>
        public static readonly string UserHome = Path.Combine(Path.GetTempPath(), "jalnovio-tests-" + Process.GetCurrentProcess().Id);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void init()
        {
            // Runs before any test code, so anything that finds its config folder through
            // XDG_CONFIG_HOME resolves to UserHome.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", UserHome);
        }

        /// <summary>
        /// Lets the window work until cond holds, at most ms milliseconds.
        /// </summary>
        public static bool waitFor(Func<bool> cond, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Application.DoEvents lets the window's handlers and timers run on this thread
            // between checks; with the default 15000 ms and 10 ms sleeps that is roughly 1500
            // rounds.
            while (!cond() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checked once more so a condition met right at the deadline still counts.
            return cond();
        }

        /// <summary>
        /// A main window as the launcher builds it (one per process at a time), shown.
        /// </summary>
        public static T show<T>() where T : Form1, new()
        {
            // Drops entries that an earlier window left under these keys before the next window is
            // built.
            BWController._globalDict.Remove("UITheadContext");
            BWController._globalDict.Remove("MainController");
            T f = new T();
            f.createLoginPage(false);
            f.deferredDlgInit();
            f.Show();
            // The result is ignored, so the form is returned even if its handle is still missing
            // after 5 seconds.
            waitFor(() => f.IsHandleCreated, 5000);
            return f;
        }

        /// <summary>
        /// Answers every message box that opens with its first button (OK, Yes, Retry) and keeps its title.
        /// </summary>
        static System.Windows.Forms.Timer _answer;

        public static System.Collections.Generic.List<string> answerDialogs()
        {
            var titles = new System.Collections.Generic.List<string>();
            // Only the latest timer keeps answering; a list returned by an earlier call stops
            // growing.
            if (_answer != null) _answer.Dispose();
            _answer = new System.Windows.Forms.Timer { Interval = 100 };
            _answer.Tick += (o, e) =>
            {
                // ToList copies the matches first, because clicking a button can close a form and
                // change OpenForms while it is being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // Tag marks a box as already recorded, so its title is added once even if it
                    // is still open on the next tick 100 ms later.
                    if (f.Tag == null) titles.Add(f.Text);
                    f.Tag = titles;
                    f.Controls.OfType<Button>().First().PerformClick();
                }
            };
            _answer.Start();
            return titles;
        }

        /// <summary>
        /// Points the configured login host at the stand-in.
        /// </summary>
        public static void useServer(string uri)
        {
            XMLUtils.selectNode(BWLogin.Default.DocElement, "hosts", "host").InnerText = uri;
        }

        public static T find<T>(Control root, string name) where T : Control
        {
            // Searches all nested controls; First throws if no control has the name, and the cast
            // throws if it has another type.
            return (T)root.Controls.Find(name, true).First();
        }

        public static ToolStripItem item(Control root, string strip, string name)
        {
            return BWMenu.findItems(find<ToolStrip>(root, strip).Items, name).First();
        }
    }

    /// <summary>
    /// The application-server stand-in on ports of its own.
    /// </summary>
    sealed class AppServerProcess : IDisposable
    {
        /// <summary>
        /// Each instance takes two consecutive ports: the first gets 18731 and 18732, the next
        /// 18733 and 18734.
        /// </summary>
        static int _next = 18731;
        Process _p;
        public int Port { get; private set; }
        public int WebPort { get; private set; }
        public string Uri { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string WebUri { get { return "http://127.0.0.1:" + WebPort + "/"; } }

        public AppServerProcess(string pipe = null)
        {
            Port = _next++;
            WebPort = _next++;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppServer.exe");
            _p = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --port={1} --webport={2} {3}", exe, Port, WebPort,
                pipe == null ? "--nopipe" : "--pipe=" + pipe))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            string line;
            // If the server exits before printing the ready line, ReadLine returns null and the
            // assertion fails the test.
            while ((line = _p.StandardOutput.ReadLine()) != null && !line.StartsWith("AppServer ready")) { }
            Assert.NotNull(line);
            // Keeps reading the output so the server cannot stall on a full pipe; as a background
            // thread it does not hold the process open.
            new Thread(() => { while (_p.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
        }

        public string call(string path, string json = null)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                return json == null ? wc.DownloadString(Uri + path) : wc.UploadString(Uri + path, json);
        }

        public void Dispose()
        {
            // Closes the server's standard input and kills it only if it is still running after 3
            // seconds; every exception is swallowed, so Dispose never throws.
            try { _p.StandardInput.Close(); if (!_p.WaitForExit(3000)) _p.Kill(); } catch (Exception) { }
        }
    }
}
