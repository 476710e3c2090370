/*
 * Finds an external updater program through the registry and uses it to update the running client.
 * The constructor resolves the updater path once, and IsUpdaterAvailable and StartUpdate rely on
 * it. StartUpdate runs the updater quietly and waits. When the updater reports a ready update, it
 * relaunches it in autorun mode and then ends this client.
 */
using System;
using BWSmartClientCore;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalnoVio {
    /// <summary>
    /// Konkrete Ausprägung, die Client-Update mit einem externen Updater-Programm steuert
    /// </summary>
    class UpdateLauncherFr : UpdateLauncherIfc
    {

        /// <summary>
        /// Full path of the updater executable; it stays null unless the registry entry names an
        /// existing file.
        /// </summary>
        private String PrcUpdater {get; set;}
        /// <summary>
        /// True only when the upgrctx start parameter is exactly "user"; the constructor then
        /// searches HKCU instead of HKLM.
        /// </summary>
        private Boolean UserCtx { get; set; }

        /// <summary>
        /// A 64-bit process (IntPtr.Size 8) looks under the WOW6432Node branch; a 32-bit process
        /// uses the plain path.
        /// </summary>
        static String _installPathRegistry = IntPtr.Size == 8 ? @"SOFTWARE\WOW6432Node\NORRELIX\BWise-Updater" : @"SOFTWARE\NORRELIX\BWise-Updater";

        internal UpdateLauncherFr() {
            RegistryKey rk = null;
            UserCtx = "user".Equals(StartParams.getParam(StartParams.ParamKey.upgrctx, ""));

            // Ermitteln eines bevorzugt im lokalen Userprofil installierten Patcherprogram-URI
            try {
                rk = UserCtx ?
                     Registry.CurrentUser.OpenSubKey(_installPathRegistry) :
                     Registry.LocalMachine.OpenSubKey(_installPathRegistry);

                // A missing key or value, or a path to a nonexistent file, leaves PrcUpdater null;
                // exceptions are swallowed with the same result.
                if (rk != null) {
                    String prc = (String)(rk.GetValue("PathName"));
                    if (System.IO.File.Exists(prc))
                        PrcUpdater = prc;
                }
            }
            catch (Exception) {
                /* hier einfach mal ignorieren */
            }
            finally {
                if (rk != null)
                    rk.Close();
            }
        }

        public Boolean IsUpdaterAvailable() {
            return !String.IsNullOrEmpty(PrcUpdater);
        }

        /// <summary>
        /// Quotes one argument for the Windows command line only if it contains a space, tab or
        /// double quote. A backslash run before a quote is doubled plus one escaping backslash, a
        /// trailing run is doubled before the closing quote, and other backslashes stay literal.
        /// Example: x\"y z\ becomes "x\\\"y z\\".
        /// </summary>
        private static String QuoteArg(String arg) {
            if (String.IsNullOrEmpty(arg) || arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in arg) {
                if (ch == '\\') { backslashes++; continue; }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }


        public Boolean StartUpdate(String usr, ShutdownDelegate sd = null) {
            if (IsUpdaterAvailable()) {
                try {
                    Dictionary<String, String> xps = new Dictionary<string, string>() {
                        { "mode" , "quiet" },
                        { "usr"  , usr },
                        { "reposUrl", StartParams.getParam(StartParams.ParamKey.upgrurl,"") },
                        { "reposUsr", StartParams.getParam(StartParams.ParamKey.upgrusr,"") },
                        { "reposPwd", StartParams.getParam(StartParams.ParamKey.upgrpwd,"") },
                        { "groups"  , StartParams.getParam(StartParams.ParamKey.upgrgroup,"") }
                    };

                    ProcessStartInfo psi = new ProcessStartInfo(PrcUpdater);
                    // Each pair becomes one token -key=value quoted as a whole, so -groups=a b
                    // turns into "-groups=a b".
                    psi.Arguments = String.Join(" ", xps.Select(x => QuoteArg(String.Format("-{0}={1}", x.Key, x.Value))));

                    Process p = new Process() { StartInfo = psi };
                    p.Start();

                    // Quiet mode blocks until the updater exits so that its exit code can be
                    // checked.
                    try { p.WaitForExit(); } catch (Exception) { }

                    if (p.ExitCode == (int)UpdaterExitCode.InfoUpdateAvailable) {
                        /* 
                         * Neue Dateien stehen zum Update bereit wenn das aufrufende Programm beendet wird. Einmaligen Abbruch versuchen.
                         * Wenn der Benutzer auch danach nicht reagiert wird das Programm gewaltsam beendet
                         */
                        xps["mode"] = "autorun";
                        // The second run gets autorun mode and this process's ID, and it is not
                        // awaited.
                        xps["pidClient"] = Process.GetCurrentProcess().Id.ToString();

                        psi = new ProcessStartInfo(PrcUpdater);
                        psi.Arguments = String.Join(" ", xps.Select(x => QuoteArg(String.Format("-{0}={1}", x.Key, x.Value))));

                        p.Dispose();
                        p = new Process { StartInfo = psi };
                        p.Start();




                        Thread.Sleep(2000); // gib dem Updater ein wenig Zeit, damit er Client ggf. runterfahren kann
                        // The delegate gets -1. The client keeps running to shut down on its own
                        // only if a delegate exists and returns true; otherwise the process exits
                        // with code 0.
                        if (sd == null || !sd.Invoke(-1)) Environment.Exit(0);   // wenn die ShutDown-Methode das nicht kann
                    }
                    p.Dispose();
                }
                // hier einfach mal ignorieren - dann geht's eben ohne Update weiter
                catch (Exception) {
                    // Any failure while starting or querying the updater only shows this message
                    // and, if configured, opens the support URL; the method still returns true.
                    MessageBox.Show("Fehler beim Starten des Update-Prozesses: " + PrcUpdater, "Online-Update nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    String supportUrl = StartParams.getParam(StartParams.ParamKey.supporturl, "");
                    if (!String.IsNullOrEmpty(supportUrl))
                        Process.Start(supportUrl);
                }
                return true; // wir haben einen Patcher - egal was dieser zurückgeliefert hat
            }
            else {
                MessageBox.Show("Bitte laden Sie eine aktuelle Version manuell herunter, beenden Sie \"" + BWVersion.AppVersion + "\", und installieren Sie die neue Version.", "Online-Update nicht möglich", 
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                String updUrl = StartParams.getParam(StartParams.ParamKey.upgrurl,"");
                if (!String.IsNullOrEmpty(updUrl))
                    Process.Start(updUrl);
                return false;
            }
        }
    }
}
