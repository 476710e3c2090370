/*
 * Checks the program's start and several pieces of its configuration. One test runs this test
 * assembly as a process of its own. Its Main creates a second application domain using
 * JalnoVio.exe's config, installs probeMainWindow there and then executes JalnoVio.exe. The probe
 * prints one pipe-separated line describing the main window, and the test matches that line on
 * stdout. The other tests work in-process on saved window bounds, StartParams defaults, login
 * hosts, aliases and languages, the login page lookup and look-and-feel values, resetting changed
 * settings in finally blocks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BWSmartClientCore;
using Xunit;

namespace JalnoVio.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Runs in the program's own application domain: once the main window shows, a thread
        /// asks it every 100 ms (a window timer stops under Mono when the splash thread ends)
        /// until the splash has faded out, then it prints what the window shows and ends. Mono
        /// raises Idle on the splash thread too, which must not enumerate the forms meanwhile.
        /// </summary>
        static void probeMainWindow()
        {
            // DoCallBack runs this on the same thread that ExecuteAssembly later uses for the
            // program's UI, so this is the UI thread.
            Thread mainThread = Thread.CurrentThread;
            Application.Idle += (o, e) =>
            {
                if (Thread.CurrentThread != mainThread) return;
                Form1 main = Application.OpenForms.OfType<Form1>().FirstOrDefault(f => f.Visible);
                // Tag marks the window as already probed, so only one polling thread starts
                // however often Idle fires.
                if (main == null || main.Tag != null) return;
                main.Tag = main;
                // Invoke runs report on the window's thread; the background thread sleeps 100 ms
                // between attempts until report returns true.
                new Thread(() => { while (!(bool)main.Invoke(new Func<bool>(() => report(main)))) Thread.Sleep(100); }) { IsBackground = true }.Start();
            };
        }

        static bool report(Form1 main)
        {
            // Reports nothing while any SplashScreen form is still open.
            if (Application.OpenForms.OfType<SplashScreen>().Any()) return false;
            // The fields are: the marker, the title, the comm state, the number of tool strips in
            // the left panel, the type of the content pane's first control, the procs caption and
            // whether cancel is enabled.
            Console.WriteLine(string.Join("|", "window", main.Text, Ui.find<StatusStrip>(main, "statusStrip1").Items["siComState"].Text,
                Ui.find<ToolStripContainer>(main, "raftingContainer").LeftToolStripPanel.Controls.Count,
                Ui.find<BWContentPane>(main, "pContent").Controls[0].GetType().Name,
                Ui.item(main, "menuStrip1", "procs").Text, Ui.item(main, "toolStrip1", "tbCancel").Enabled));
            // Ending the message loop lets ExecuteAssembly return, and Main hands on the program's
            // exit code, which the test expects to be 0.
            Application.Exit();
            return true;
        }

        /// <summary>
        /// The entry of JalnoVio.Tests.exe, which the start test runs as a process of its own:
        /// JalnoVio.exe runs in a domain with its own configuration, as if started itself.
        /// </summary>
        static int Main()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // ConfigurationFile makes the domain read JalnoVio.exe.config instead of the test
            // assembly's own config.
            AppDomain d = AppDomain.CreateDomain("JalnoVio", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "JalnoVio.exe.config") });
            d.DoCallBack(probeMainWindow);
            return d.ExecuteAssembly(Path.Combine(dir, "JalnoVio.exe"));
        }

        [Fact]
        public void ProgramOpensTheMainWindowFromTheConfiguration()
        {
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalnoVio.Tests.exe") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // stdout is read asynchronously before waiting, so a full pipe cannot hold up the
            // child.
            var output = p.StandardOutput.ReadToEndAsync();
            // After 60 s the child is killed, and the assertions that follow then fail.
            if (!p.WaitForExit(60000)) p.Kill();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("window|JalnoVio SmartClient|Offline|1|WebBrowser|Prozesse|False", output.Result);
        }

        [Fact]
        public void SavedBoundsComeBackUnlessTheDialogVersionIsNewer()
        {
            Form1 f = Ui.show<Form1>();
            f.Bounds = new Rectangle(40, 50, 800, 600);
            // The bounds saved here are what the next window starts with.
            f.syscmd_saveDlgBounds();
            f.Dispose();
            f = Ui.show<Form1>();
            Assert.Equal(new Rectangle(40, 50, 800, 600), f.Bounds);
            f.Dispose();

            // A stored view version of 0.5 is older than the dialog version of 1.0, so the next
            // window falls back to the default bounds.
            BWXmlAppSettings.Default.setViewVersion(new Version(0, 5));
            f = Ui.show<Form1>();
            Assert.Equal(BWLAF.getDefaultDlgBounds(), f.Bounds);
            // The stored view version is raised to the dialog version.
            Assert.Equal(BWLAF.getDlgVersion(), BWXmlAppSettings.Default.getViewVersion());
            f.Dispose();

            // A tab logo without a tab strip.
            BWLAF.Default.setValue(true, "dialog", "tablogo", "visible");
            // This only checks that a window can be built and disposed with this setting.
            try { Ui.show<Form1>().Dispose(); }
            finally { BWLAF.Default.setValue(false, "dialog", "tablogo", "visible"); }
        }

        [Fact]
        public void StartParamsKeepTheFirstValueAndGiveDefaults()
        {
            // Every key is present after the start, unset ones as null: defaults come later.
            Assert.False(StartParams.setDefault(StartParams.ParamKey.devel, "true"));
            Assert.Equal("x", StartParams.getParam(StartParams.ParamKey.devel, "x"));
            // preauth is unset, so the given default true comes back; performupdate, with no
            // default given, reads false.
            Assert.True(StartParams.getBoolParam(StartParams.ParamKey.preauth, true));
            Assert.False(StartParams.getBoolParam(StartParams.ParamKey.performupdate));
        }

        [Fact]
        public void LoginConfigurationGivesHostsAliasesLanguagesAndPersistence()
        {
            Ui.useServer("http://127.0.0.1:8731/");
            BWLogin.ChoiceArrayItem[] hosts = BWLogin.getHosts();
            // The hosts in configured order, online before offline; the update server is the
            // offline host's value.
            Assert.Equal(new[] { "online", "offline" }, hosts.Select(h => h.Mode));
            Assert.Equal("http://127.0.0.1:8731/", BWLogin.getDefaultServer());
            Assert.Equal(hosts[1].Value, BWLogin.getUpdateServer());
            // Alias lookup ignores the case of the URI, and an unknown URI comes back unchanged.
            Assert.Equal("Anwendungsserver", BWLogin.lookupAlias("HTTP://127.0.0.1:8731/"));
            Assert.Equal("http://other/", BWLogin.lookupAlias("http://other/"));
            Assert.Equal(new[] { "Deutsch", "English" }, BWLogin.getLanguages().Select(l => l.DisplayName));
            Assert.Equal("?", BWLogin.getLanguages()[0].Mode);
            Assert.True(BWLogin.persist());
            // The password is never persisted, even when asked; a key missing from the
            // configuration takes the given true.
            Assert.False(BWLogin.persist("password", true));
            Assert.True(BWLogin.persist("missing", true));
        }

        [Fact]
        public void LoginPageIsTheConfiguredFileElseTheEmbeddedDefault()
        {
            string uri = null, content = null;
            // The page comes from the embedded resource named by the third argument, and content
            // then holds its HTML.
            Assert.True(BWLoginPageFactory.verifyPage(ref uri, ref content, "JalnoVioRes.Synergy_LoginFallBack.html", "welcome", "html", "defsrc"));
            Assert.Contains("id=\"id_do_login\"", content);

            string page = Path.Combine(Path.GetTempPath(), "jalnovio-login.html");
            File.WriteAllText(page, "<html><body id='own'></body></html>");
            BWLAF.Default.setValue(page, "welcome", "html", "src");
            try
            {
                uri = content = null;
                // An existing file configured under src takes precedence, and uri becomes its
                // path.
                Assert.True(BWLoginPageFactory.verifyPage(ref uri, ref content, string.Empty, "welcome", "html", "src"));
                Assert.Equal(page, uri);
                Assert.IsType<BWHtmlLoginPage>(BWLoginPageFactory.createPage(null, false));

                // A relative page that the base URL does not serve counts as missing.
                BWLAF.Default.setValue("nothere.html", "welcome", "html", "src");
                // A relative page is resolved against BaseUrl, whose port here is expected to
                // refuse connections.
                BWVars.BaseUrl = "http://127.0.0.1:9/";
                uri = content = null;
                Assert.False(BWLoginPageFactory.verifyPage(ref uri, ref content, string.Empty, "welcome", "html", "src"));
                Assert.Null(uri);
            }
            finally
            {
                // Reset so that other tests get the embedded login page.
                BWLAF.Default.setValue(string.Empty, "welcome", "html", "src");
            }
        }

        [Fact]
        public void LookAndFeelTextsAndValues()
        {
            // getFieldText returns the configured text, or the second argument when there is none.
            Assert.Equal("Online", BWLAF.getFieldText("online", "x"));
            Assert.Equal("x", BWLAF.getFieldText("nothing", "x"));
            Assert.Equal(new Version(1, 0), BWLAF.getDlgVersion());
            Assert.Equal(new Rectangle(100, 100, 1024, 700), BWLAF.getDefaultDlgBounds());
            Assert.Equal(24, BWLAF.getToolStripItemSize());
            Assert.Equal(Border3DStyle.Adjust, BWLAF.getLogoBorder());
            Assert.Equal(120, BWLAF.getLogoWidth(10));
        }
    }
}
