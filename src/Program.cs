/*
 * Entry point that first settles updates, then installs the exception handlers and hands control
 * to Launcher. Outside network deployment a non-empty upgrguid parameter starts the updater, and
 * in hybrid mode a running BUpdater process blocks startup with a timed message. Unhandled
 * UI-thread and domain exceptions are logged and shown with German default texts that BWError may
 * replace. Main returns whatever exit code remains after the message loop ends.
 */
namespace JalnoVio {
    using BWSmartClientCore;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    internal static class Program {

        [STAThread]
        static int Main() {
            // Only non-hybrid installs with an available updater start it here, and startup
            // continues afterwards.
            if ( !BWRuntime.IsNetworkDeployed ) {
                var upgrGuid = StartParams.getParam(StartParams.ParamKey.upgrguid, "");
                if (!string.IsNullOrEmpty(upgrGuid)) {
                    if ( !BWRuntime.IsHybrid ) { 
                        if ( UpdateLauncherFactory.DefaultLauncher.IsUpdaterAvailable() ) {
                            UpdateLauncherFactory.DefaultLauncher.StartUpdate(null, null);
                        }
                    }
                }
            }
            // performupdate defaults to true; when updlaunched is set, meaning the updater started
            // this run, the running-updater check is skipped.
            if ( BWRuntime.IsHybrid && StartParams.getBoolParam(StartParams.ParamKey.performupdate, true) ) {
                if ( !StartParams.getBoolParam(StartParams.ParamKey.updlaunched, false) ) {
                    Process[] upd = Process.GetProcessesByName("BUpdater");
                    if ( upd != null && upd.Length > 0 ) {
                        // Updater is running: 
                        Form frm = new Form() { Size = new Size(0, 0) };
                        #pragma warning disable CS4014 // Da dieser Aufruf nicht abgewartet wird, wird die Ausführung der aktuellen Methode fortgesetzt.
                        // Creating frm first installs the WinForms synchronization context, which
                        // FromCurrentSynchronizationContext requires. The close then runs on this
                        // thread after 4 seconds.
                        // Under Mono the message box is a form owned by frm that closing frm leaves open.
                        Task.Delay(TimeSpan.FromSeconds(4))
                            .ContinueWith(t => { Array.ForEach(frm.OwnedForms, f => f.Close()); frm.Close(); }, TaskScheduler.FromCurrentSynchronizationContext());
                        #pragma warning restore CS4014 // Da dieser Aufruf nicht abgewartet wird, wird die Ausführung der aktuellen Methode fortgesetzt.
                        frm.BringToFront();
                        // Returns either when the user clicks OK or when the four-second close
                        // fires; either way the process then exits with code 0.
                        MessageBox.Show(frm, "Die Anwendung wird zur Zeit durch ein Software-Update geblockt. Bitte warten Sie einen Moment und wiederholen dann den Start.", "Software-Update", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Environment.Exit(0);
                    }
                }
            }
            Application.ThreadException += Application_ThreadException;
            // Must run before any window is created; CatchException sends UI-thread exceptions to
            // Application_ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // DPI-unaware, so Windows scales the windows as bitmaps on high-DPI displays.
            Win32.VSetProcessDpiAwareness(Win32.PROCESS_DPI_AWARENESS.Process_DPI_Unaware);

            Launcher l = new Launcher();
            l.Start();

            return Environment.ExitCode;

        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) {
            // ObjectDisposedException is dropped silently: neither logged nor shown.
            if (e.Exception is ObjectDisposedException) {
                return;
            }
            string[] errText = new string[2] { "Achtung", "Die Anwendung hatte einen unbehandelten Systemfehler.\n" + "Sollte dieser Fehler öfter auftreten, so wenden Sie sich bitte an den Support." };
            // Index 0 holds the title and index 1 the text; the call may replace the defaults
            // through the ref array.
            BWError.getErrorTitleAndText("THREADEX_CLIENT_ERROR", ref errText);
            MessageBox.Show(errText[1], errText[0], MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            BWLog.fatalError("ThreadException", e.Exception);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Exception e1;
            string logr;
            if (e.ExceptionObject is Exception) {
                logr = "Unhandled Exception";
                e1 = e.ExceptionObject as Exception;
            }
            else {
                // Objects that are not an Exception are logged by their ToString with a null
                // exception.
                logr = e.ExceptionObject.ToString();
                e1 = null;
            }
            BWLog.fatalError(logr, e1);
            // A terminating exception gets the fatal text and a Hand icon; otherwise the same text
            // as for UI-thread exceptions is shown.
            if (e.IsTerminating) {
                string[] errText = new string[2] { "Achtung", "Die Anwendung muß wegen eines unbehandelten Systemfehlers beendet werden.\n" + "Wenden Sie sich bitte an den Support." };
                BWError.getErrorTitleAndText("FATAL_CLIENT_ERROR", ref errText);
                MessageBox.Show(errText[1], errText[0], MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else {
                string[] errText = new string[2] { "Achtung", "Die Anwendung hatte einen unbehandelten Systemfehler.\n" + "Sollte dieser Fehler öfter auftreten, so wenden Sie sich bitte an den Support." };
                BWError.getErrorTitleAndText("THREADEX_CLIENT_ERROR", ref errText);
                MessageBox.Show(errText[1], errText[0], MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

    } // class Program
} // ns
