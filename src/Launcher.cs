/*
 * Drives client startup from the process arguments to the running main window. Start reads the
 * launch mode, sets process-wide HTTP and certificate options, runs the update check and the
 * instance limit, then shows a splash (only when not bridge-launched), starts the application
 * service and builds the hybrid or regular main form. The positional argument count chooses
 * between automation tools, a direct login or configured auto-login, each attached to the form's
 * Shown event. In bridge mode progress goes to standard output as "status@message@percent" lines.
 * The form's Load event stops the splash, and Application.Run then owns the thread.
 */
namespace JalnoVio
{
    using BWSmartClientCore;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Security.Principal;
    using System.Windows.Forms;

    public class Launcher
    {
        #region - private properties -

        /// <summary>
        /// Set by startSplash and cleared by stopSplash; setSplashStatus does nothing while it is
        /// null, so status calls are harmless when no splash is configured or it has already been
        /// stopped.
        /// </summary>
        private Splash _splash = null;

        #endregion

        #region - class LaunchMode -

        /// <summary>
        /// BWCLRBridge switches progress reporting to console lines and suppresses the splash;
        /// checkLaunchMode selects the value from the StartupMode environment variable.
        /// </summary>
        enum LaunchMode {
            BWCLRBridge = 0,
            Regular = 1
        };

        /// <summary>
        /// Stays Regular when StartupMode is missing or cannot be parsed.
        /// </summary>
        static LaunchMode _launchMode = LaunchMode.Regular;

        static bool IsExtLaunched { get { return _launchMode == LaunchMode.BWCLRBridge; } }

        #endregion

        #region - private methods -

        static void checkLaunchMode() {
            string sMode = Process.GetCurrentProcess().StartInfo.EnvironmentVariables["StartupMode"];
            try {
                if ( !string.IsNullOrEmpty(sMode) ) {
                    // Parsing ignores case and also accepts a number; an unknown name throws and
                    // the empty catch keeps Regular, while "7" parses to an undefined value that
                    // IsExtLaunched treats as not bridged. The catch also swallows failures of the
                    // version output, after the mode is already set.
                    _launchMode = (LaunchMode)Enum.Parse(typeof(LaunchMode), sMode, true);
                    if ( IsExtLaunched )
                        propagateStartupVersion();
                }
            }
            catch ( Exception ) { }
        }

        static void propagateStartupStatus(string msg, int perc) {
            if ( IsExtLaunched ) {
                // For example ("Systeminitialisierung...", 30) prints
                // "status@Systeminitialisierung...@30".
                Console.WriteLine(string.Format("status@{0}@{1}", msg, perc));
            }
        }

        static void propagateStartupVersion() {
            if ( IsExtLaunched ) {
                Console.WriteLine(string.Format("version@Version {0}", BWVersionServiceProxy.Default.getVersion()));
            }
        }

        static void initServicePoints() {
            // These settings are process-wide and affect requests created afterwards, so Start
            // calls this before the update check. Disabling Expect100Continue sends request bodies
            // without waiting for a 100-Continue reply, disabling Nagle sends small packets at
            // once, and the connection limit removes the per-host cap.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
        } // initServicePoints()

        #endregion

        #region - public methods -

        public void Start() {

            Application.SetCompatibleTextRenderingDefault(true);

            Assembly entry = Assembly.GetEntryAssembly();
            // Makes relative paths resolve against the executable's folder even when started from
            // elsewhere.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(entry.Location));

            string[] args = BWRuntime.getArguments();
            // Options beginning with "--" are dropped so that only positional arguments decide the
            // switch case below; the dictionary is read separately and does not depend on this
            // filter.
            args = args.Where(val => !val.StartsWith("--")).ToArray();

            Dictionary<string, string> dict = BWRuntime.getArgDict();

            // Must run before handleSplash and any propagate call, because all of them read
            // _launchMode.
            checkLaunchMode();

            initServicePoints();

            if ( BWCert.handleUserCerts() ) {
                // The custom validation callback is installed only when handleUserCerts reports
                // true; otherwise the default certificate validation remains.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(BWCert.validate);
            }

            BWController.initConfig(args);

            // When the update check returns true, Start returns without creating any window, and
            // Main returns the current exit code.
            if ( BWUpdateServiceProxy.Default.check() ) return;

            // On false, checkMaxInstances has already raised other instances and called
            // Application.Exit.
            if ( !checkMaxInstances() ) return;

            if ( !IsExtLaunched )
                handleSplash();

            Application.EnableVisualStyles();

            // Defaults to false. When true and not bridge-launched, the control registry is
            // initialised after the login page is created instead of here; bridge launches always
            // initialise it synchronously.
            bool deferredCtrlRegistry = BWSubsys.Default.getValue<bool>(false, "startup", "deferredCtrlRegistry");
            propagateStartupStatus("Systeminitialisierung...", 30);

            if ( !deferredCtrlRegistry || IsExtLaunched )
                BWCtrlTypeRegistry.init();

            propagateStartupStatus("Starten des Anwendungsdienstes...", 50);
            handleAppService();

            propagateStartupStatus("Anmeldedialog laden...", 70);

            MainForm fMain = null;

            if ( BWRuntime.IsHybrid ) {
                fMain = new FormHybrid();
            }
            else {
                fMain = new Form1();
            }

            // fMain_Load closes the splash once the form loads.
            fMain.Load += new EventHandler(fMain_Load);

            bool autoLogin = false;

            // Example: "app uri user pw" gives four positional arguments and case 4; args[0] is
            // never passed on.
            switch ( args.Length ) {
                case 2:
                    string argVal;
                    // In case 2 the mode comes from the dictionary; if none of -pm, -pbm or -rm is
                    // present, nothing is attached and autoLogin stays false, so no login of any
                    // kind starts.
                    if ( dict.TryGetValue("-pm", out argVal) ) {
                        fMain.Shown += delegate (object o, EventArgs e) {
                            BWSysUtils.startSatelliteTool("BWAutoClient", "BWAutoClient", "startPlay", fMain.getController(), argVal);
                        };
                    }
                    else if ( dict.TryGetValue("-pbm", out argVal) ) {
                        // Activate console at startup
                        BWHotKeyHook.toggleTool("BWClientConsole");
                        fMain.Shown += delegate (object o, EventArgs e) {
                            BWSysUtils.startSatelliteTool("BWAutoClient", "BWAutoClient", "startBatchPlay", fMain.getController(), argVal);
                        };
                    }
                    else if ( dict.TryGetValue("-rm", out argVal) ) {
                        // Activate console at startup
                        BWHotKeyHook.toggleTool("BWClientConsole");
                        fMain.Shown += delegate (object o, EventArgs e) {
                            BWSysUtils.startSatelliteTool("BWAutoClient", "BWAutoClient", "startRecord", fMain.getController(), argVal);
                        };
                    }
                    break;

                case 4:
                    autoLogin = true;
                    fMain.Shown += delegate (object o, EventArgs e) {
                        // The password argument arrives encrypted and is decrypted only when the
                        // form is shown; the language is 0.
                        fMain.login(args[1], args[2], BWCrypt.Default.decrypt(args[3]), string.Empty, 0);
                    };
                    break;

                case 5:
                    autoLogin = true;
                    fMain.Shown += delegate (object o, EventArgs e) {
                        // Here the user name is decrypted too, and args[4] becomes the language; a
                        // non-numeric value throws when the form is shown, not during startup.
                        fMain.login(args[1], BWCrypt.Default.decrypt(args[2]), BWCrypt.Default.decrypt(args[3]), string.Empty, int.Parse(args[4]));
                    };
                    break;

                default:
                    // The user config flag only decides how the login page is built;
                    // BWLogin.autoLogin is attached to Shown regardless of its value.
                    autoLogin = BWUser.Config.getValue(false, "autologin");
                    fMain.Shown += delegate (object o, EventArgs e) {
                        BWLogin.autoLogin(fMain.getController());
                    };
                    break;

            } // switch

            setSplashStatus("Anmeldedialog laden...");
            fMain.createLoginPage(autoLogin);

            if ( deferredCtrlRegistry && !IsExtLaunched ) {
                // Registry init is handed to BWTask with deferredDlgInit as the follow-up, so
                // deferredDlgInit runs after init in both branches.
                BWTask.process(1, () => {
                    BWCtrlTypeRegistry.init();
                    return fMain;
                },
                (o) => {
                    fMain.deferredDlgInit();
                },
                fMain);
            }
            else {
                fMain.deferredDlgInit();
            }

            // Blocks until the main form closes.
            Application.Run(fMain);

        }

        void fMain_Load(object sender, EventArgs e) {
            stopSplash();
            propagateStartupStatus("Anmelde-Dialog geladen", 100);
            (sender as Form).Activate();
        }

        void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) {
            string[] names = args.LoadedAssembly.FullName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            setSplashStatus("Loading " + names[0] + ", " + names[1]);
        }

        public static bool checkMaxInstances() {
            // With the default of 1, a single other running instance makes 1 >= 1 true, so that
            // instance is raised and this one stops.
            int maxInst = BWSubsys.Default.getValue<int>(1, "startup", "instances");
            Process[] others = BWSysUtils.getOtherRunningInstances();
            if ( others.Length >= maxInst ) {
                BWSysUtils.instancesToFront(others);
                Application.Exit();
                return false; // no more instances allowed
            }
            return true;
        }

        public bool handleSplash() {
            // The value is a type name that Splash.ShowForm creates from this assembly; an empty
            // value means no splash.
            string splashImpl = BWLAF.Default.getValue(string.Empty, "splashscreen", "impl");
            if ( !string.IsNullOrEmpty(splashImpl) ) {
                startSplash(splashImpl);
                // Registered only here and never removed; after stopSplash clears _splash, further
                // loads are ignored.
                AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
                Application.DoEvents();
                return true;
            }
            return false;
        }

        void setSplashStatus(string msg) {
                if ( _splash != null )
                    _splash.setStatus(msg);
        }

        void startSplash(string impl) {
                if ( _splash == null ) {
                    _splash = new Splash();
                    _splash.start(impl);
                }
        }

        void stopSplash() {
                if ( _splash != null ) {
                    _splash.stop();
                    _splash = null;
                }
        }

        /// <summary>
        /// ON_EVERY_START stops the service before starting it, ON_STARTUP only starts it; both
        /// return true even when the start fails, after calling appServiceTrouble. Other modes
        /// return false, and Start ignores the result.
        /// </summary>
        public bool handleAppService() {
            switch ( BWConfig.getAppServiceMode() ) {
                case AppServiceInvoke.ON_EVERY_START:
                    setSplashStatus("(Re)starting application server...");
                    BWAppServiceProxy.Default.stop(true);
                    if ( !BWAppServiceProxy.Default.start() )
                        appServiceTrouble();
                    return true;
                case AppServiceInvoke.ON_STARTUP:
                    setSplashStatus("Starting application server...");
                    if ( !BWAppServiceProxy.Default.start() )
                        appServiceTrouble();
                    return true;
            }
            return false;
        }

        void appServiceTrouble() {
        }

        #endregion

    }
}
