/*
 * Finds an external updater executable through the registry and runs it in two stages. The first
 * is a quiet check run that blocks until it exits. When that run's exit code reports an available
 * update, a second run is started and this application shuts down. The updater path is cached in
 * static state shared by all instances. When no updater is found, the user gets a manual-download
 * message and the upgrurl page opens if it is set.
 */
using Microsoft.Win32;
using BWSmartClientCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace JalnoVio
{
    internal class UpdateLauncher: UpdateLauncherIfc
    {
        /// <summary>
        /// A 64-bit process reads the WOW6432Node key directly, while a 32-bit process is
        /// redirected there by the registry, so both reach the same entry.
        /// </summary>
        private static string _installPathRegistry = IntPtr.Size == 8 ? "SOFTWARE\\WOW6432Node\\NORRELIX\\B-Updater" : "SOFTWARE\\NORRELIX\\B-Updater";
        /// <summary>
        /// Set only once a registry path points to an existing file; after that the userCtx
        /// argument no longer matters.
        /// </summary>
        private static string _prcUpdater = null;

        private static string GetInstallPath(bool userCtx)
        {
            if (_prcUpdater != null)
            {
                return _prcUpdater;
            }
            String p = null;
            RegistryKey rKey = null;
            try
            {
                // Reads PathName from HKCU or HKLM; a missing key, a non-string value or any
                // exception leaves the cache null, so a later call retries.
                rKey = userCtx ? Registry.CurrentUser.OpenSubKey(_installPathRegistry) : Registry.LocalMachine.OpenSubKey(_installPathRegistry);
                if(rKey != null)
                {
                    p = (String)rKey.GetValue("PathName");
                    if (File.Exists(p))
                    {
                        _prcUpdater = p;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                if (rKey != null)
                    rKey.Close();
            }
            return _prcUpdater;
        }

        /// <summary>
        /// Returns true only for HTTP 200; GetResponse throws WebException for error statuses and
        /// network failures, giving false, while an invalid URI throws from Create uncaught.
        /// </summary>
        private static bool CheckExist(string uri)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        public bool IsUpdaterAvailable()
        {
            // Only the exact, case-sensitive value user selects HKCU; anything else, including an
            // unset key, uses HKLM.
            var userCtx = "user".Equals(StartParams.getParam(StartParams.ParamKey.upgrctx, ""));
            return GetInstallPath(userCtx) != null;
        }

        public bool StartUpdate(string user, ShutdownDelegate sd = null)
        {
            if(IsUpdaterAvailable())
            {
                try
                {
                    ProcessStartInfo pi = new ProcessStartInfo(_prcUpdater);
                    string path = Application.ExecutablePath;
                    // Quotes the executable path when it contains a space so it stays a single
                    // argument.
                    if (path.IndexOf(' ') > 0)
                    {
                        path = "\"" + path + "\"";
                    }
                    // The conditional wraps all three credential arguments, so an empty upgrusr
                    // also omits upgrpwd and upgrgroup.
                    pi.Arguments = "/q -refpath=" + path 
                        + " -pid=" + Process.GetCurrentProcess().Id
                        + " -upgrguid=" + StartParams.getParam(StartParams.ParamKey.upgrguid, "")
                        + " -upgrurl=" + StartParams.getParam(StartParams.ParamKey.upgrurl, "")
                        + (String.IsNullOrEmpty(StartParams.getParam(StartParams.ParamKey.upgrusr, ""))? "" : " -upgrusr=" + StartParams.getParam(StartParams.ParamKey.upgrusr, "")
                        + " -upgrpwd=" + StartParams.getParam(StartParams.ParamKey.upgrpwd, "")
                        + " -upgrgroup=" + StartParams.getParam(StartParams.ParamKey.upgrgroup, ""));
                    Process p = new Process() { StartInfo = pi };
                    p.Start();
                    try
                    {
                        p.WaitForExit(); // hier wird gewartet, bis der Updater abbricht.
                    }
                    catch (Exception) { }
                    // Any other exit code skips the second run: the process is disposed and true
                    // is returned without restarting.
                    if (p.ExitCode == (int)UpdaterExitCode.InfoUpdateAvailable)
                    {
                        p.Dispose();
                        pi = new ProcessStartInfo(_prcUpdater);
                        // Same arguments with /a instead of /q plus updlaunched=true; this run is
                        // not waited on.
                        pi.Arguments = "/a -refpath=" + path
                            + " -pid=" + Process.GetCurrentProcess().Id
                            + " -upgrguid=" + StartParams.getParam(StartParams.ParamKey.upgrguid, "")
                            + " -upgrurl=" + StartParams.getParam(StartParams.ParamKey.upgrurl, "")
                            + (String.IsNullOrEmpty(StartParams.getParam(StartParams.ParamKey.upgrusr, "")) ? "" : " -upgrusr=" + StartParams.getParam(StartParams.ParamKey.upgrusr, "")
                            + " -upgrpwd=" + StartParams.getParam(StartParams.ParamKey.upgrpwd, "")
                            + " -upgrgroup=" + StartParams.getParam(StartParams.ParamKey.upgrgroup, ""))
                            + " -updlaunched=true";
                        p = new Process() { StartInfo = pi };
                        p.Start();
                        // wenn wir kurz warten, dann können wir sehen, ob der Updater sofort Löcher in den Bildschirm schlägt.
                        Thread.Sleep(2000);
                        // Without a delegate, or when it returns false for -1, the process exits
                        // with code 0; a true result keeps the application running.
                        if(sd == null || !sd.Invoke(-1))
                        {
                            Environment.Exit(0);
                        }
                    }
                    p.Dispose();
                } catch (Exception) {
                    // A failure after the updater was found still returns true, so the result
                    // means an updater exists, not that the update succeeded.
                    MessageBox.Show("Fehler beim Starten des Update-Prozesses: " + _prcUpdater, "Online-Update nicht möglich",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);                    
                    // Without a supporturl no page is opened.
                    var supportUrl = StartParams.getParam(StartParams.ParamKey.supporturl, "");
                    if (!String.IsNullOrEmpty(supportUrl))
                        Process.Start(supportUrl);
                }
                return true;
            }
            else
            {
                MessageBox.Show("Bitte laden Sie eine aktuelle Version manuell herunter, beenden Sie \"" 
                    + BWVersion.AppVersion + "\", und installieren Sie die neue Version.",
                    "Online-Update nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                var url = StartParams.getParam(StartParams.ParamKey.upgrurl, "");                
                if (!String.IsNullOrEmpty(url))
                    Process.Start(url);                
                // Returns false only when no updater is installed; the download page comes from
                // upgrurl, when it is set.
                return false;
            }
        }

    }
}
