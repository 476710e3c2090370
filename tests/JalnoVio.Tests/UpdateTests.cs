/*
 * Runs JalnoVio.exe under mono as a child process through Client, with chosen arguments and
 * environment, and reads the '@' lines it writes to stdout. Other tests call UpdateLauncher and
 * UpdateLauncherFr in-process instead. An updater is registered by writing a PathName value under
 * the vendor key in the machine or user registry hive. The updater program next to the tests
 * appends its arguments, pipe-separated, to the file named by BUPDATER_LOG and exits with
 * BUPDATER_EXIT. The constructor clears that log for each test, and Dispose removes the updater
 * keys, the vendor key when it is empty, and the exit code variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BWSmartClientCore;
using Microsoft.Win32;
using Xunit;

namespace JalnoVio.Tests
{
    /// <summary>
    /// Start variants and updates: the program runs as a child process where its start arguments
    /// and environment matter; the updater stand-in BUpdater records its arguments in a file.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Updater = Path.Combine(Dir, "BUpdater");
        /// <summary>
        /// A 64-bit process reaches the 32-bit registry view only through WOW6432Node, so the path
        /// depends on pointer size.
        /// </summary>
        static readonly string Keys = IntPtr.Size == 8 ? @"SOFTWARE\WOW6432Node\NORRELIX\" : @"SOFTWARE\NORRELIX\";
        readonly string _log = Path.Combine(Ui.UserHome, "bupdater.log");

        public UpdateTests()
        {
            Directory.CreateDirectory(Ui.UserHome);
            File.Delete(_log);
            // Child processes inherit this variable, so an updater started by the client writes to
            // the same log.
            Environment.SetEnvironmentVariable("BUPDATER_LOG", _log);
        }

        public void Dispose()
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string name in new[] { "B-Updater", "BWise-Updater" })
                    hive.DeleteSubKeyTree(Keys + name, false);
                using (RegistryKey k = hive.OpenSubKey(Keys))
                    if (k != null && k.SubKeyCount == 0) hive.DeleteSubKey(Keys.TrimEnd('\\'));
            }
            // Cleared because in-process tests set it for the updater they start.
            Environment.SetEnvironmentVariable("BUPDATER_EXIT", null);
        }

        static void register(RegistryKey hive, string name, string path = null)
        {
            // CreateSubKey also opens an existing key, so registering again overwrites PathName.
            using (RegistryKey k = hive.CreateSubKey(Keys + name))
                k.SetValue("PathName", path ?? Updater);
        }

        /// <summary>
        /// Empty when the updater never ran.
        /// </summary>
        string[] recorded() { return File.Exists(_log) ? File.ReadAllLines(_log) : new string[0]; }

        /// <summary>
        /// mono JalnoVio.exe with the arguments and environment settings ("name=value"), stdout kept.
        /// </summary>
        sealed class Client : IDisposable
        {
            public readonly Process P;
            readonly List<string> _out = new List<string>();

            public Client(string[] env, params string[] args)
            {
                // The arguments are joined with spaces and not quoted, so none of them may contain
                // a space.
                ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "JalnoVio.exe") + "\" " + string.Join(" ", args))
                { UseShellExecute = false, RedirectStandardOutput = true };
                foreach (string e in env)
                    psi.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
                P = Process.Start(psi);
                // Lines arrive on a pool thread, hence the lock shared with Bridge.
                P.OutputDataReceived += (o, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
                P.BeginOutputReadLine();
            }

            /// <summary>
            /// Only lines containing '@' belong to the bridge protocol, such as
            /// status@Anmelde-Dialog geladen@100.
            /// </summary>
            public string[] Bridge { get { lock (_out) return _out.Where(l => l.Contains("@")).ToArray(); } }

            /// <summary>
            /// The login dialog counts as shown once the status with 100 has arrived, within 30 s.
            /// </summary>
            public bool shown() { return Ui.waitFor(() => Bridge.Contains("status@Anmelde-Dialog geladen@100"), 30000); }

            public int exit(int ms)
            {
                Assert.True(P.WaitForExit(ms));
                // The wait without a timeout also waits until the redirected output has been fully
                // read, so Bridge is complete.
                P.WaitForExit();
                return P.ExitCode;
            }

            public void Dispose()
            {
                if (!P.HasExited) P.Kill();
                P.WaitForExit();
            }
        }

        static readonly string[] BridgeMode = { "StartupMode=BWCLRBridge" };

        static string VersionLine
        {
            // Only major and minor are used: version 2.3.x.y gives version@Version 2.3.
            get { Version v = typeof(Form1).Assembly.GetName().Version; return "version@Version " + v.Major + "." + v.Minor; }
        }

        [Fact]
        public void SecondStartEndsAtOnceWhileOneRunsInBridgeMode()
        {
            using (Client first = new Client(BridgeMode))
            {
                Assert.True(first.shown());
                // StartsWith allows more text after the version.
                Assert.StartsWith(VersionLine, first.Bridge[0]);
                Assert.Equal(new[] { "status@Systeminitialisierung...@30", "status@Starten des Anwendungsdienstes...@50",
                    "status@Anmeldedialog laden...@70", "status@Anmelde-Dialog geladen@100" }, first.Bridge.Skip(1));

                Stopwatch sw = Stopwatch.StartNew();
                using (Client second = new Client(new string[0]))
                    Assert.Equal(0, second.exit(10000));
                // The second start has to end within 5 s, and the first must still be running
                // afterwards.
                Assert.True(sw.ElapsedMilliseconds < 5000);
                Assert.False(first.P.HasExited);
            }
        }

        [Fact]
        public void LaunchModeIsBridgeByNameOrNumberZeroElseRegular()
        {
            using (Client first = new Client(BridgeMode))
            {
                Assert.True(first.shown());
                // The second start ends before its first status line, after the version line.
                foreach (string mode in new[] { "0", "bwclrbridge", "1", "7", "Unknown" })
                    using (Client second = new Client(new[] { "StartupMode=" + mode }))
                    {
                        Assert.Equal(0, second.exit(10000));
                        // Only 0 and bwclrbridge print the version line; together with the next
                        // check, the other modes print no version line.
                        Assert.Equal(mode == "0" || mode == "bwclrbridge", second.Bridge.Length == 1 && second.Bridge[0].StartsWith(VersionLine));
                        Assert.True(second.Bridge.Length <= 1);
                    }
            }
        }

        [Fact]
        public void UpdaterRunsQuietlyThenOnCode13AgainAndTheClientExits()
        {
            register(Registry.LocalMachine, "B-Updater");
            using (Client c = new Client(new[] { "BUPDATER_EXIT=13" }, "upgrguid=g1", "upgrurl=http://127.0.0.1:9/u", "upgrusr=u", "upgrpwd=p", "upgrgroup=g"))
            {
                Assert.Equal(0, c.exit(20000));
                // -pid is the client's own process id, and the update arguments follow in the
                // order given on the command line.
                string args = "|-refpath=" + Path.Combine(Dir, "JalnoVio.exe") + "|-pid=" + c.P.Id + "|-upgrguid=g1|-upgrurl=http://127.0.0.1:9/u|-upgrusr=u|-upgrpwd=p|-upgrgroup=g";
                // Exit code 13 from the quiet run (/q) makes the client run the updater again with
                // /a and -updlaunched=true and then exit with 0.
                Assert.Equal(new[] { "/q" + args, "/a" + args + "|-updlaunched=true" }, recorded());
            }
        }

        [Fact]
        public void OtherExitCodesGoOnWithTheStartAndUpgrctxUserReadsTheUserHive()
        {
            register(Registry.CurrentUser, "B-Updater");
            using (Client c = new Client(new[] { "BUPDATER_EXIT=1", BridgeMode[0] }, "upgrguid=g2", "upgrctx=user"))
            {
                Assert.True(c.shown());
                // Exit code 1 lets the start go on to the login dialog; with upgrctx=user the user
                // hive's registration is found, and -upgrurl stays empty because it was not given.
                Assert.Equal(new[] { "/q|-refpath=" + Path.Combine(Dir, "JalnoVio.exe") + "|-pid=" + c.P.Id + "|-upgrguid=g2|-upgrurl=" }, recorded());
            }
            // Without upgrctx=user the machine hive is read, where there is no updater.
            using (Client c = new Client(BridgeMode, "upgrguid=g3"))
                Assert.True(c.shown());
            // Still a single line, since the g3 start found no updater.
            Assert.Single(recorded());

            // Without an updater, and with one that cannot start, a message and no crash.
            List<string> titles = Ui.answerDialogs();
            string noExe = Path.GetTempFileName();
            try
            {
                // With nothing registered, the result is false and a message is shown.
                Assert.False(new UpdateLauncher().StartUpdate(null));
                register(Registry.LocalMachine, "B-Updater", noExe);
                // A temp file that is not a program still gives true, and a second message is
                // shown.
                Assert.True(new UpdateLauncher().StartUpdate(null));
                Assert.Equal(new[] { "Online-Update nicht möglich", "Online-Update nicht möglich" }, titles);
            }
            finally
            {
                // Clears the static updater process field so that later tests start without one.
                typeof(UpdateLauncher).GetField("_prcUpdater", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                File.Delete(noExe);
            }
        }

        [Fact]
        public void UpdateLauncherFrRunsTheUpdaterWithKeyValueArgumentsAndAutorunOnCode13()
        {
            register(Registry.LocalMachine, "BWise-Updater");
            Environment.SetEnvironmentVariable("BUPDATER_EXIT", "13");
            UpdateLauncherFr l = new UpdateLauncherFr();
            Assert.True(l.IsUpdaterAvailable());
            int shutdown = 0;
            // The callback receives the shutdown request, which is -1 after the autorun run.
            Assert.True(l.StartUpdate("demo", r => { shutdown = r; return true; }));
            string args = "|-usr=demo|-reposUrl=|-reposUsr=|-reposPwd=|-groups=";
            // The quiet run comes first, then autorun with -pidClient set to this test process,
            // since the launcher runs in-process.
            Assert.Equal(new[] { "-mode=quiet" + args, "-mode=autorun" + args + "|-pidClient=" + Process.GetCurrentProcess().Id }, recorded());
            Assert.Equal(-1, shutdown);

            // The user's own updater with upgrctx=user.
            Registry.LocalMachine.DeleteSubKeyTree(Keys + "BWise-Updater");
            register(Registry.CurrentUser, "BWise-Updater");
            // Without upgrctx=user only the machine hive is read.
            Assert.False(new UpdateLauncherFr().IsUpdaterAvailable());
            HybridServer.Params[StartParams.ParamKey.upgrctx] = "user";
            try { Assert.True(new UpdateLauncherFr().IsUpdaterAvailable()); }
            finally { HybridServer.Params[StartParams.ParamKey.upgrctx] = null; }
        }

        [Fact]
        public void UpdateLauncherFrKeepsSpacesQuotesAndBackslashesInOneArgument()
        {
            register(Registry.LocalMachine, "BWise-Updater");
            string[] users = { "a b\\", "x\"y", "C:\\Pro gram\\", "a\\\"b c", "a\\\\\"b", "\"" };
            foreach (string usr in users)
                Assert.True(new UpdateLauncherFr().StartUpdate(usr, r => false));
            // The second field of each recorded line must be -usr= plus the exact user, so every
            // value has to reach the updater as one unchanged argument.
            Assert.Equal(users.Select(u => "-usr=" + u), recorded().Select(l => l.Split('|')[1]));
        }

        [Fact]
        public void HybridStartWhileTheUpdaterRunsShowsTheBlockForFourSecondsAndEndsWithZero()
        {
            ProcessStartInfo psi = new ProcessStartInfo(Updater) { UseShellExecute = false };
            // Keeps the updater running for 30 s, longer than the client takes.
            psi.EnvironmentVariables["BUPDATER_SLEEP"] = "30";
            using (Process updater = Process.Start(psi))
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (Client c = new Client(new string[0], "--hybrid"))
                    Assert.Equal(0, c.exit(20000));
                // The client waits about four seconds before ending; the range leaves room for
                // start-up.
                Assert.InRange(sw.ElapsedMilliseconds, 4000, 12000);
                updater.Kill();
            }
        }

        [Fact]
        public void OnlineUpdateCommandTellsWhyTheUpdateServiceCannotStart()
        {
            using (AppServerProcess srv = new AppServerProcess())
            {
                Ui.useServer(srv.Uri);
                Form1 f = Ui.show<Form1>();
                List<string> titles = Ui.answerDialogs();
                try
                {
                    f.syscmd_startOnlineUpdate("demo", "demo");
                    BWSubsys.Default.setValue(Updater, "update", "service");
                    f.syscmd_startOnlineUpdate("demo", "demo");
                    // No updater has run before login.
                    Assert.Empty(recorded());

                    f.login(srv.Uri, "demo", "demo", string.Empty, 0);
                    Assert.True(Ui.waitFor(() => f.getController().CurrentSession != null && f.getController().CurrentSession.Connected));
                    Environment.SetEnvironmentVariable("BUPDATER_EXIT", "1");
                    f.syscmd_startOnlineUpdate("demo", "demo");
                    Environment.SetEnvironmentVariable("BUPDATER_EXIT", "0");
                    f.syscmd_startOnlineUpdate("admin", "admin");
                    // Four calls give three dialogs and two updater runs, and both runs come after
                    // login.
                    Assert.True(Ui.waitFor(() => titles.Count == 3, 3000));
                    Assert.Equal(new[] { "Online-Update nicht möglich", "Update-Modus nicht verfügbar", "Update-Modus nicht verfügbar" }, titles);
                    // -server is the update server from the login configuration.
                    string server = "-server=" + BWLogin.getUpdateServer();
                    Assert.Equal(new[] { server + "|-usr=demo", server + "|-usr=admin" }, recorded());
                }
                finally
                {
                    // The service setting, the window and the configured server are restored for
                    // later tests.
                    BWSubsys.Default.setValue(string.Empty, "update", "service");
                    f.Dispose();
                    Ui.useServer("http://127.0.0.1:8731/");
                }
            }
        }
    }
}
