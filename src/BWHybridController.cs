/*
 * Runs a two-stage login: a session on the classic server first, then a Chromium browser that
 * loads the web application above the existing view. A named-pipe client talks to a controller
 * service that starts an application server. Pipe messages update two state fields and are passed
 * to caller-supplied callbacks on the UI thread. After a successful classic login, the login paths
 * (scLogin, the autoload variant and switchToMode) fill _loginData, which mapContentContainer,
 * initBrowser and b5Login read later to load the page and log in on the web side. Reset, shutdown
 * and form closing stop the server, dispose the pipe and shut Cef down.
 */
using BFivePipes;
using BWSmartClientCore;
using CefSharp;
using CefSharp.WinForms;
using CefSharp.WinForms.Handler;
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using System.Xml.XPath;
using System.Threading.Tasks;
using System.Threading;
using System.Xml.Serialization;
using System.Dynamic;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using static BFivePipes.PipeMsg;

namespace JalnoVio
{
    public class BWHybridController : BWController
    {
        /// <summary>
        /// Base URL of the online web application server, read once when the type is initialised.
        /// It is the base for authcheck and getServerDetails requests, and it becomes urlVipWeb
        /// when the mode is not offline.
        /// </summary>
        static private string WEB_APP_SERVER = StartParams.getParam(StartParams.ParamKey.url, "");
        /// <summary>
        /// Base URL of the offline server. It is used whatever the connection mode for the update
        /// endpoint, and as the argument of every pipe message that starts or stops the application
        /// server.
        /// </summary>
        static private string WEB_APP_SERVER_OFFLINE = StartParams.getParam(StartParams.ParamKey.urlOffline, "");
        static private string CONTROLLER_PIPE = StartParams.getParam(StartParams.ParamKey.pipe, "VipWebPipe");
        /// <summary>
        /// Seconds to wait in PipeClient.Start, multiplied by 1000 there; the default 600 gives
        /// 600000 ms. int.Parse throws during type initialisation if the parameter is not numeric.
        /// </summary>
        static private int APPS_START_TIMEOUT_SECS = int.Parse(StartParams.getParam(StartParams.ParamKey.appstimeout, "600"));

        /// <summary>
        /// Login data kept between the classic login and the web login. Keys are usr, pwd, pid3x,
        /// sessionCookie and urlVipWeb, plus either por or txShellPrc. scLogin clears it at the
        /// start. Readers index it directly, so a missing key throws KeyNotFoundException.
        /// </summary>
        Dictionary<string, string> _loginData = new Dictionary<string, string>();

        /// <summary>
        /// Non-null from startAppServer until resetAppService or the form's FormClosed handler
        /// disposes it and sets it back to null. While it is set, startAppServer refuses to start
        /// another one.
        /// </summary>
        internal PipeClient _pipeClient;

        /// <summary>
        /// Written by the pipe handler thread, by the start task and by reset. initAppServer starts
        /// a server only while this is NOSERVICE.
        /// </summary>
        AppServiceState _apServiceState = AppServiceState.NOSERVICE;
        /// <summary>
        /// scLogin checks this value: PROCESSING and FAILED reject a normal login. reset puts it
        /// back to PROCESSING.
        /// </summary>
        AppServerState _apServerState = AppServerState.PROCESSING;

        /// <summary>
        /// Created by mapContentContainer; b5Login sets its splitter distance and brings its form
        /// to the front once the web login is done.
        /// </summary>
        SplitContainer _spc;

        /// <summary>
        /// German texts shown to the user. UNKNOWN_WEB_SERVER and UNKNOWN_CLASSIC_SERVER take the
        /// server URL as {0}. START_OPTIMIZER_HTML is the same text with an HTML entity, for use
        /// inside a page.
        /// </summary>
        public static class Msg
        {
            public static string OFFLINE_SERVER_ISSUE = "Offline Server kann nicht gestartet werden";
            public static string BAD_CREDENTIALS      = "Ungültiger Benutzername bzw. Passwort";
			public static string BAD_MFA_CODE         = "Ungültiger Authorisierungs-Code";
			public static string BAD_CREDENTIAL_VERIFICATION = "Benutzername bzw. Passwort kann nicht verifiziert werden";
            public static string UNKNOWN_WEB_SERVER   = "VIPWeb-Server ({0}) ist nicht erreichbar";
            public static string UNKNOWN_CLASSIC_SERVER = "VIPClassic-Server ({0}) ist nicht erreichbar";
            public static string APP_SERVER_STARTING  = "Applikations-Server wird gestartet...";
            public static string START_OPTIMIZER      = "Die Startoptimierung läuft nach dem Update einmal durch. Sie kann mehrere Minuten dauern.";
            public static string START_OPTIMIZER_HTML = "Die Startoptimierung l&auml;uft nach dem Update einmal durch. Sie kann mehrere Minuten dauern.";
            public static string APP_SERVER_ISSUE     = "Der Applikations-Server kann nicht gestartet werden. Bitte den Support anrufen.";
            public static string CONTROLLER_ISSUE     = "Der VIPController-Service ist nicht gestartet. Bitte den Support anrufen.";
            public static string SESSION_MODE_SWITCHING = "Anmeldung am System...";

        }

        /// <summary>
        /// Assigned in initBrowser when it is registered as the page's script object. Until then it
        /// is null, and exitRequest, openDialog, shutdown and reset check for that.
        /// </summary>
        public BWHybridScripter Scripter { get; private set; }
        /// <summary>
        /// Assigned only after initBrowser has finished successfully, in the continuation inside
        /// mapContentContainer.
        /// </summary>
        public ChromiumWebBrowser Browser { get; private set; }
        /// <summary>
        /// Measured once in the constructor through WinInet; nothing in this class updates it
        /// afterwards.
        /// </summary>
        public bool IsNetworkAvailable { get; set; }

        /// <summary>
        /// The view must already sit on a form, because FindForm is used at once to attach the
        /// closing handlers; a view without a form makes this throw NullReferenceException.
        /// </summary>
        public BWHybridController( BWControllerUIIfc ui, BWContentPane view )
            : base( ui )
		{
            View = view;
            Form mf = view.FindForm();
            mf.FormClosing += new FormClosingEventHandler( mainForm_FormClosing );
            mf.FormClosed += new FormClosedEventHandler( mainForm_FormClosed );

            IsNetworkAvailable = WinInet.CheckInternetConnection();
        }

        public override void initLogin()
        {
            // Shows the start message before base.initLogin runs, unless appsmode is ignore, and
            // only while no service state has been received yet.
            if (! StartParams.getParam(StartParams.ParamKey.appsmode, "").Equals("ignore"))
            {
                if (_apServiceState == AppServiceState.NOSERVICE)
                    notifyBusy(Msg.APP_SERVER_STARTING);
            }

            base.initLogin();
            // Starts the application server after the base initialisation; this returns at once
            // and the callbacks arrive later from the pipe.
            initAppServer();
        }

        void initAppServer()
        {
            // Guard: once any service state is known, repeated calls do nothing, so a second pipe
            // is never started from here.
            if ( _apServiceState != AppServiceState.NOSERVICE )
                return;

            // With appsmode ignore no controller is contacted. Both states are set to running so
            // that scLogin's state check lets the login through.
            if (StartParams.getParam(StartParams.ParamKey.appsmode, "").Equals("ignore"))
            {
                _apServiceState = AppServiceState.RUNNING;
                _apServerState = AppServerState.WEB_RUNNING;

                return;
            }

            // The service-state callback runs on the UI thread, except after a failed pipe start,
            // which calls it from the worker task. INSTALL and UPDATE show the optimizer notice
            // through the setBusy script of the embedded page, not in the status area.
            startAppServer( (sst) =>
            {
                switch (sst)
                {
                    case AppServiceState.INSTALL:
                    case AppServiceState.UPDATE:
                        notifyBusy(Msg.START_OPTIMIZER, true);
                        break;
                    case AppServiceState.CONTROLLER_ISSUE:
                        notifyControllerIssue();
                        break;
                    case AppServiceState.RUNNING:
                    case AppServiceState.UNKNOWN:
                        notifyBusy(Msg.APP_SERVER_STARTING);
                        break;
                }
            },
            (ssrv) =>
            {
                // Every server state first clears the busy indicator, both in the status area and
                // in the page. Only FAILED then reports an error; WEB_RUNNING just logs to the
                // console.
                notifyIdle(false);
				notifyIdle(true);
				switch (ssrv)
                {
                    case AppServerState.WEB_RUNNING:
                        Console.WriteLine("=== Applikations-Server ist gestarted");
                        break;
                    case AppServerState.FAILED:
                        notifyAppStartIssue();
                        break;
                }
            });
        }

        /// <summary>
        /// Returns false without doing anything if a pipe client already exists. Otherwise it
        /// returns true at once, while the pipe is created and started on a pool thread. From then
        /// on, sst and ssrv are called only through pipe messages, or once after a failed start.
        /// </summary>
        bool startAppServer( AppServiceStateDelegate sst, AppServerStateDelegate ssrv)
        {
            if (_pipeClient != null)
                return false;

            Task.Run(() =>
            {
                // The message handler is attached before Start, so it is already in place when the
                // controller's first messages arrive.
                createClientPipe(sst, ssrv);

                // Example: with the default timeout of 600, Start gets 600000 ms. If Start returns
                // false, both state fields are set to failure and sst gets CONTROLLER_ISSUE on
                // this worker thread; notifyControllerIssue moves its own work onto the UI thread.
                if (! _pipeClient.Start(APPS_START_TIMEOUT_SECS * 1000))
                {
                    _apServiceState = AppServiceState.CONTROLLER_ISSUE;
                    _apServerState = AppServerState.FAILED;
                    sst(AppServiceState.CONTROLLER_ISSUE);
                }
            });

            return true;
        }


        /// <summary>
        /// Replaces _pipeClient and attaches a handler for three opcodes. Any other opcode is only
        /// written to the console. All exceptions inside the handler are swallowed, for example a
        /// message without a state argument.
        /// </summary>
        void createClientPipe(AppServiceStateDelegate sst, AppServerStateDelegate ssrv)
        {
            _pipeClient = new PipeClient(CONTROLLER_PIPE);
            _pipeClient.OnServerMsg += new PipeClient.pipeMsgDelegate((pm) =>
                {
                    try
                    {
                        switch (pm.OpCode)
                        {
                            case PipeMsg.Code.CONTROLLER_LOOK_FOR_CONTROLLER_INFO: // controller requests server info
                                // checkstartupdir is a list separated by semicolons, and empty
                                // entries are dropped. Rooted entries are kept as they are.
                                // Relative ones are resolved against the grandparent of the
                                // calling path. Example: calling path C:\env\app\bin and entry
                                // data give C:\env\data.
                                String checkStartupDirs = StartParams.getParam(StartParams.ParamKey.checkstartupdir, "");
                                List<String> dirs = new List<String>();
                                DirectoryInfo envDir = new DirectoryInfo(BWRuntime.CallingPath).Parent.Parent;
                                Array.ForEach(checkStartupDirs.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries), (s) =>
                                {
                                    dirs.Add(Path.IsPathRooted(s) ? s : Path.Combine(envDir.FullName, s));
                                });

                                // The reply carries the offline URL and the start settings. Here
                                // appsmode defaults to restart and appstimeout to 300, unlike the
                                // 600 that this class uses for its own wait.
                                _pipeClient.emit(
                                    new PipeMsg
                                        (
                                        PipeMsg.Code.SERVER_CONTROLLER_INFO,
                                        WEB_APP_SERVER_OFFLINE,
                                        new KeyValuePair<string, string>("appsmode", StartParams.getParam(StartParams.ParamKey.appsmode, "restart")),
                                        new KeyValuePair<string, string>("appstimeout", StartParams.getParam(StartParams.ParamKey.appstimeout, "300")),
                                        new KeyValuePair<string, string>("checkstartupdir", string.Join(";", dirs)),
                                        new KeyValuePair<string, string>("checkstartupfile", StartParams.getParam(StartParams.ParamKey.checkstartupfile, ""))
                                        )
                                    );
                                break;
                            case PipeMsg.Code.SERVER_CONTROLLER_APPSERVICESTATE: // controller sends service state
                                int svrst;
                                // The number is cast to the enum without a range check. A value
                                // that does not parse makes the handler ignore the message.
                                if (Int32.TryParse(pm.Args["state"], out svrst))
                                {
                                    _apServiceState = (AppServiceState)svrst;
                                    // The stored field, not a local copy, is handed to the
                                    // callback when the UI thread runs it.
                                    BWSysUtils.uiOp(View, () => { sst(_apServiceState); });
                                }
                                break;
                            case PipeMsg.Code.SERVER_CONTROLLER_APPSERVERSTATE: // controller sends server state
                                int appst;
                                if (Int32.TryParse(pm.Args["state"], out appst))
                                {
                                    _apServerState = (AppServerState)appst;
                                    BWSysUtils.uiOp(View, () => { ssrv(_apServerState); });
                                }
                                break;
                        }
                        Console.WriteLine(pm);
                    }
                    catch (Exception)
                    {
                    }
                });
        }

        /// <summary>
        /// Reports a server that failed to start. Unlike notifyControllerIssue, it does not call
        /// setIdle.
        /// </summary>
        void notifyAppStartIssue()
        {
            BWSysUtils.uiOp(View, () =>
            {
                UIController.handleLoginError(BWError.Code.SYS_WEB_APP_SERVER_DOWN);
                UIController.showConnectionError(Msg.APP_SERVER_ISSUE);
            });
        }

        /// <summary>
        /// Reports that the controller service could not be reached, and clears the busy state as
        /// well.
        /// </summary>
        void notifyControllerIssue()
        {
            BWSysUtils.uiOp(View, () =>
            {
                UIController.handleLoginError(BWError.Code.CONTROLLER_SERVICE_FAILED);
                UIController.showConnectionError(Msg.CONTROLLER_ISSUE);
                UIController.setIdle();
            });
        }
        /// <summary>
        /// inBrowser expects View.Controls[0] to be a WinForms WebBrowser. The script call is
        /// skipped while that browser has no document loaded.
        /// </summary>
        void notifyBusy(string msg, bool inBrowser = false)
        {
            BWSysUtils.uiOp(View, () =>
            {
                if (inBrowser)
                {
                    WebBrowser wb = View.Controls[0] as WebBrowser;
                    if (wb.Document != null)
                        wb.Document.InvokeScript("setBusy", new[] { msg });
                }
                else
                    UIController.setBusy(msg);
            });
        }
        /// <summary>
        /// Same lookup as notifyBusy. The page's setIdle script is called with no arguments.
        /// </summary>
        void notifyIdle(bool inBrowser )
        {
            BWSysUtils.uiOp(View, () =>
            {
                if (inBrowser)
                {
                    WebBrowser wb = View.Controls[0] as WebBrowser;
                    if (wb.Document != null)
                        wb.Document.InvokeScript("setIdle", null);
                }
				else
					UIController.setIdle();
			});
        }

        /// <summary>
        /// Login path for user names that start with autoload-. It restarts the application server
        /// with its own callbacks. Once the server is WEB_RUNNING, it runs the database update,
        /// sets serverconmode to online and calls base.scLogin directly, which skips this class's
        /// preauthentication and state checks. The outcome reaches sd: -1 on a controller or server
        /// failure, otherwise the base login's return value.
        /// </summary>
        void autoloadLogin(string uri, string user, string passwd, string token, int lang, int timeout,
            bool sync, string clientSpec, string shellProc, string clientID, String foreignKey, StarterDelegate sd)
        {
            // Ends a start that initLogin made, so that the callbacks of this one run.
            resetAppService();
            startAppServer((sst) =>
                {
                    switch (sst)
                    {
                        case AppServiceState.INSTALL:
                        case AppServiceState.UPDATE:
                            // Here the optimizer notice goes to the status area, not to the page
                            // as in initAppServer.
                            notifyBusy(Msg.START_OPTIMIZER);
                            break;
                        case AppServiceState.CONTROLLER_ISSUE:
                            notifyControllerIssue();
                            sd(-1);
                            break;
                        case AppServiceState.RUNNING:
                        case AppServiceState.UNKNOWN:
                            notifyBusy(Msg.APP_SERVER_STARTING);
                            break;
                    }
                },
                (ssrv) =>
                {
                    notifyIdle(false);
                    switch (ssrv)
                    {
                        case AppServerState.WEB_RUNNING:
                            logInitCycle("Überprüfung Datenbank-Update...");
                            checkDbUpdate(user);
                            BWConfig.Com.setValue("online", "serverconmode");

                            // sync is passed as false whatever value the caller gave.
                            int res = base.scLogin(uri, user, passwd, token, lang, timeout, false, clientSpec, shellProc, clientID, foreignKey,
                                        (s) =>
                                        {
                                            if (s != null)
                                            {
                                                logTime("end sc");
                                                // Dictionary.Add throws on duplicate keys; scLogin
                                                // clears _loginData before this path runs.
                                                _loginData.Add("usr", user);
                                                _loginData.Add("pwd", passwd);
                                                _loginData.Add("pid3x", s.SessionID.ToString());
                                                _loginData.Add("sessionCookie", s.getResourceParam("sessionCookie", ""));
                                                _loginData.Add("urlVipWeb", WEB_APP_SERVER);
                                                // Fixed shell process name; mapContentContainer
                                                // copies it into Scripter.TxShellPrc before b5Login.
                                                // No por entry is stored on this path, so b5Login
                                                // passes no por value.
                                                _loginData.Add("txShellPrc", "biss.wise.sync.HybridSyncStarter");
                                                // Builds the browser panel; loading the page and the
                                                // web login continue asynchronously from there.
                                                mapContentContainer(s);
                                            }
                                        });
                            sd(res);
                            break;
                        case AppServerState.FAILED:
                            notifyAppStartIssue();
                            sd(-1);
                            break;
                    }
                });
        }

        /// <summary>
        /// Calls the page's setBusy without waiting for it. msg is put inside single quotes without
        /// escaping, so it must not contain a quote or a backslash.
        /// </summary>
        void cefNotify(string msg)
        {
            Browser.GetMainFrame().EvaluateScriptAsync(String.Format("setBusy('{0}')", msg));
        }
        /// <summary>
        /// Sets the page's close flag first; the new URL starts loading only after that script task
        /// has completed, whatever its result. a receives the load task.
        /// </summary>
        void cefLoadAndThen( string uri, Action<Task<LoadUrlAsyncResponse>> a )
        {
            cefCloseGrantAndThen( (res) =>
            {
                Browser.LoadUrlAsync(uri).ContinueWith(a);
            });
        }

        void cefCloseGrantAndThen( Action<Task<JavascriptResponse>> a )
        {
            // Sets the closegrant flag in the page's main frame; the form's FormClosing handler
            // also sends it before the window closes.
            Browser.GetMainFrame().EvaluateScriptAsync("window['closegrant']=true").ContinueWith(a);
        }

        /// <summary>
        /// Switches the connection mode. It stops the application server, logs out the current
        /// session and looks up the host whose Mode equals the lower-cased argument. If no host
        /// matches, nothing more happens. Otherwise it stores the host, shows SwitchSession.html in
        /// the existing browser, restarts the server, logs in to the classic server again with the
        /// stored credentials, and finally reloads the web root and runs b5Login.
        /// </summary>
        public void switchToMode( String mode )
        {
            resetAppService();
            logout(CurrentSession, true);

            var choice = Array.Find(BWLogin.getHosts(), (c) => c.Mode.Equals(mode.ToLower()));
            if( choice != null)
            {
                BWVars.BaseUrl = choice.Value;
                BWConfig.Com.setValue( choice.DisplayName, "conmodelabel");
                BWConfig.Com.setValue( choice.Mode, "conmode");

                // isOffline reads the conmode value set just above, so a host whose mode is
                // offline selects the offline URL.
                String uri = isOffline() ? WEB_APP_SERVER_OFFLINE : WEB_APP_SERVER;
                Uri vipWebUri = new Uri(new Uri(uri), "SwitchSession.html");
                cefLoadAndThen(vipWebUri.AbsoluteUri, (res1) =>
                {
                    // A faulted or unsuccessful load leaves the controller logged out with
                    // BAD_STATE, and the application server is not restarted.
                    if (res1.IsFaulted || !res1.Result.Success)
                    {
                        BWSysUtils.uiOp(View, () => { UIController.loggedOut(); UIController.handleLoginError(BWError.Code.BAD_STATE); });
                    }
                    else
                    {
                        cefNotify("Wechsel wird durchgeführt, etwas Geduld bitte...");
                        // Only a controller failure is reported; install, update, running and
                        // unknown states are ignored during a switch.
                        startAppServer((sst) =>
                        {
                            switch (sst)
                            {
                                case AppServiceState.INSTALL:
                                case AppServiceState.UPDATE:
                                    break;
                                case AppServiceState.CONTROLLER_ISSUE:
                                    notifyControllerIssue();
                                    break;
                                case AppServiceState.RUNNING:
                                case AppServiceState.UNKNOWN:
                                    break;
                            }
                        },
                        (ssrv) =>
                        {
                            switch (ssrv)
                            {
                                case AppServerState.WEB_RUNNING:
                                    // Needs credentials from an earlier login. Because
                                    // base.scLogin is called below rather than this class's
                                    // override, _loginData is not cleared, and entries such as por
                                    // carry over from that login.
                                    String usr = _loginData["usr"];
                                    String pwd = _loginData["pwd"];

                                    if (!isOffline() && StartParams.getBoolParam(StartParams.ParamKey.performupdate, false))
                                    {
                                        logInitCycle("Überprüfung Software-Update...");
                                        if (UpdateLauncherFactory.DefaultLauncher.IsUpdaterAvailable())
                                        {
                                            // The updater callback shuts the controller down. The
                                            // mode switch goes on in this call once StartUpdate
                                            // returns.
                                            UpdateLauncherFactory.DefaultLauncher.StartUpdate(usr, (r) => { this.shutdown(); return true; });
                                        }
                                    }

                                    // No login form is involved here, so language, client spec
                                    // (default SmartClient) and timeout (default 60000 ms) come
                                    // from configuration.
                                    int lang = BWLogin.getDefaultLanguage();
                                    string clientSpec = BWConfig.Com.getValue("SmartClient", "xmlrpc", "client");
                                    int timeout = BWConfig.Com.getValue<int>(60000, "xmlrpc", "timeout");
                                    // Token, shell process, client ID and foreign key are empty,
                                    // and the login goes to the newly chosen host URL.
                                    int res = base.scLogin(choice.Value, usr, pwd, "", lang, timeout, false, clientSpec, "", "", "",
                                                (s) =>
                                                {
                                                    if (s != null)
                                                    {
                                                        // The indexer overwrites the values kept from the
                                                        // earlier login, where Add would throw on the
                                                        // existing keys.
                                                        _loginData["pid3x"] = s.SessionID.ToString();
                                                        _loginData["sessionCookie"] = s.getResourceParam("sessionCookie", "");
                                                        _loginData["urlVipWeb"] = uri;

                                                        // Reuses the browser that already exists and logs in
                                                        // on the web side directly, without creating a new
                                                        // container.
                                                        cefLoadAndThen( uri, (sres1) =>
                                                        {
                                                            if (sres1.IsFaulted || !sres1.Result.Success)
                                                            {
                                                                BWSysUtils.uiOp(View, () => { UIController.loggedOut(); UIController.handleLoginError(BWError.Code.BAD_STATE); });
                                                            }
                                                            else b5Login();

                                                        });

                                                    }
                                                });
                                    break;
                                case AppServerState.FAILED:
                                    notifyAppStartIssue();
                                    break;
                            }
                        });

                    }

                });
            }
        }

        /// <summary>
        /// Clears _loginData, then either hands off to autoloadLogin or runs the normal sequence.
        /// The normal sequence is: state check, database update, preauthentication, software
        /// update, then the base login. The autoload branch returns 0 at once with an empty
        /// callback, and initCallback is never called on that path. Returns -1 when the server
        /// state or the preauthentication blocks the login.
        /// </summary>
        public override int scLogin(string uri, string user, string passwd, string token, int lang, int timeout, bool sync, string clientSpec, string shellProc,
            string clientID, String foreignKey, SessionInitDelegate initCallback)
        {
            _loginData.Clear();

            // autoload scenarios
            const string autoload = "autoload-";
            if (user.StartsWith(autoload))
            {
                autoloadLogin(uri, user, passwd, token, lang, timeout, sync, clientSpec, shellProc, clientID, foreignKey,
                    (res) =>
                    {
                    });
                return 0;
            }

            // normal static login init
            UIController.showConnectionError("");

            // Only PROCESSING and FAILED block the login; any other state continues as WEB_RUNNING
            // does.
            switch (_apServerState)
            {
                case AppServerState.PROCESSING:
                    UIController.showConnectionError("Der Applikations-Server startet noch, bitte erneut versuchen");
                    return -1;
                case AppServerState.WEB_RUNNING:
                    break;
                case AppServerState.FAILED:
                    UIController.showConnectionError("Der Applikations-Server kann nicht gestartet werden. Bitte den Support anrufen.");
                    return -1;
            }

            logTime("begin sc");

            // performdbupdate and preauth default to true, performupdate to false.
            if (StartParams.getBoolParam(StartParams.ParamKey.performdbupdate, true) )
            {
                logInitCycle("Überprüfung Datenbank-Update...");
                checkDbUpdate(user);
            }

            if (StartParams.getBoolParam(StartParams.ParamKey.preauth, true))
            {
                logInitCycle("Authentifizierung am System...");
                // foreignKey is sent as the mfasec field of the authentication check.
                if (!preCheckAuth(user, passwd, foreignKey))
                    return -1;
            }
            if (!isOffline() && StartParams.getBoolParam(StartParams.ParamKey.performupdate, false))
            {
                logInitCycle("Überprüfung Software-Update...");
                if (UpdateLauncherFactory.DefaultLauncher.IsUpdaterAvailable())
                {
                    UpdateLauncherFactory.DefaultLauncher.StartUpdate(user, (r) => { this.shutdown(); return true; });
                }
            }

            logInitCycle( "Anmeldung am VIPClassic-Server...");
            // shellProc and clientID are passed to the base as empty strings; clientID is kept as
            // por for the web login instead.
            int ret = base.scLogin(uri, user, passwd, token, lang, timeout, false, clientSpec, String.Empty, String.Empty, foreignKey,
                        (s) =>
                        {
                            logTime("end sc");

                            // initCallback runs before the fields below are added, so it cannot
                            // see this login's entries in _loginData.
                            if (initCallback != null)
                            {
                                initCallback(s);
                            }

                            if (s != null)
                            {
                                this._loginData.Add("usr", user);
                                this._loginData.Add("pwd", passwd);
                                this._loginData.Add("pid3x", s.SessionID.ToString() );
                                this._loginData.Add("sessionCookie", s.getResourceParam("sessionCookie", ""));
                                // por is stored even when clientID is empty, so b5Login then takes
                                // the por branch and sends sdmode.
                                this._loginData.Add("por", clientID);

                                // The web URL follows the current conmode: the offline server when
                                // offline, otherwise the online one.
                                this._loginData.Add("urlVipWeb", isOffline() ? WEB_APP_SERVER_OFFLINE : WEB_APP_SERVER );

                                mapContentContainer(s);
                            }
                        });

            return ret;
        }

        /// <summary>
        /// The default is the first argument, so a missing conmode setting counts as offline.
        /// </summary>
        private bool isOffline()
        {
            return "offline".Equals(BWConfig.Com.getValue("offline", "conmode"));
        }

        /// <summary>
        /// Writes only when the devel parameter is exactly true. No line break is added, so callers
        /// end their text with \r\n.
        /// </summary>
        private void dbgLog(string txt )
        {
            if (StartParams.getParam(StartParams.ParamKey.devel, "").Equals("true"))
                File.AppendAllText( Path.Combine(BWRuntime.LogDir, "BwHint.log"), txt );
        }

        /// <summary>
        /// Polls POST update?usr=... on the offline server until the upd-progress response header
        /// reaches 100, pausing 100 ms between polls and showing the percentage as busy text. Any
        /// exception ends the loop as if the update were done, including a missing or non-numeric
        /// header. Example: headers 10, 55, 100 show 10 % and 55 %, then the loop stops. Returns
        /// false only in appsmode ignore.
        /// </summary>
        private bool checkDbUpdate(string user)
        {
            if (StartParams.getParam(StartParams.ParamKey.appsmode, "").Equals("ignore"))
            {
                dbgLog("=== Ignore app service and database updates.\r\n");
                return false;
            }

            Uri updUri = new Uri(WEB_APP_SERVER_OFFLINE);

            // Resolved against the offline base; a base without a trailing slash loses its last
            // path segment.
            updUri = new Uri(updUri, "update?usr=" + user);

            using (var wc = new CertWebClient())
            {
                int progress = 0;
                do
                {
                    try
                    {
                        dbgLog("=== Post update request...\r\n");
                        
                        wc.UploadString(updUri, "POST", "");
                        dbgLog("=== POST string uploaded...\r\n");

                        var v = wc.ResponseHeaders.Get("upd-progress");

                        dbgLog("=== Update progress: " + v + "\r\n");

                        progress = int.Parse(v);

                        dbgLog("=== Int progress: " + v + "\r\n");

                        if (progress < 100)
                        {
                            BWSysUtils.uiOp(View, 
                                () =>
                                {
                                    UIController.setBusy("Datenbank-Update: " + progress + " %");
                                    dbgLog("=== Progress: " + progress + " %\r\n");
                                });
                           Thread.Sleep(100);
                        }
                    }
                    catch (Exception)
                    {
                        progress = 100;
                    }
                }
                while (progress < 100);
            }

            // Clears the connection error and the busy state after the loop, whether it ended
            // through 100 or through an exception.
            BWSysUtils.uiOp(View, () => { UIController.showConnectionError(""); UIController.setIdle(); });

            return true;
        }

        /// <summary>
        /// Requests server details with the web session id and the detail names as bare query
        /// items, sending the main session's cookies. Example: the default list becomes
        /// getServerDetails?sid=X&amp;host_address&amp;version&amp;services. A WebException gives a
        /// German notice naming the host; other exceptions reach the caller.
        /// </summary>
        public String getWebServerInfo()
        {
            String uri = isOffline() ? WEB_APP_SERVER_OFFLINE : WEB_APP_SERVER;
            Uri vipWebUri = new Uri(uri);

            String details = String.Join("&",
                StartParams.getParam(StartParams.ParamKey.appsdetails, "host_address,version,services")
                .Split(new char[] { ',' }));

            vipWebUri = new Uri(vipWebUri, String.Format("getServerDetails?sid={0}&{1}", Scripter.SidWeb, details));
            using (var wc = new CertWebClient())
            {
                BWNetUtils.applyCookies(wc, vipWebUri.AbsoluteUri, this.MainSession);
                try
                {
                    return wc.DownloadString(vipWebUri);
                }
                catch (WebException)
                {
                }
            }
            return String.Format("Der Server '{0}' unterstützt diese Funktion nicht", vipWebUri.Host);
        }

        /// <summary>
        /// POSTs user, password, client token and optional MFA code as JSON to authcheck. On
        /// success it stores the updrgroup response header as the default for upgrgroup (empty when
        /// absent) and returns true. Each failure is mapped to a login error code and message.
        /// Every failure returns false.
        /// </summary>
        private bool preCheckAuth(string usr, string pwd, string mfasec)
        {
            String uri = isOffline() ? WEB_APP_SERVER_OFFLINE : WEB_APP_SERVER;
            Uri vipWebUri = new Uri(uri);

            vipWebUri = new Uri(vipWebUri, "authcheck");

            Dictionary<String, String> fields = new Dictionary<String, String>();
            fields.Add("usr", usr);
            fields.Add("pwd", pwd);
            // User name with this controller's hash code appended; for example user1 and 1234 give
            // user1234.
            fields.Add("client-token", usr + GetHashCode());
            // The field is left out only when mfasec is null; an empty string is still sent.
            if (mfasec != null)
                fields.Add("mfasec", mfasec);

            String json = JsonConvert.SerializeObject(fields);

            using (var wc = new CertWebClient())
            {
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                try
                {
                    wc.UploadString(vipWebUri, "POST", json);

                    String group = wc.ResponseHeaders["updrgroup"];

                    StartParams.setDefault(StartParams.ParamKey.upgrgroup, (group != null) ? group : "");
                    return true;
                }
                catch (WebException wex)
                {
                    // These statuses mean no HTTP response was received; they are reported as an
                    // unreachable server before the response is looked at.
                    switch (wex.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.SendFailure:
                            BWSysUtils.uiOp(View,
                                () =>
                                {
                                    UIController.handleLoginError(BWError.Code.SYS_WEB_APP_SERVER_UNREACHABLE);
                                    UIController.showConnectionError(String.Format(Msg.UNKNOWN_WEB_SERVER, uri));
                                    UIController.setIdle();
                                });
                            return false;
                    }

                    // Any other failure without a response, such as a timeout, is also reported as
                    // unreachable.
                    HttpWebResponse r = (HttpWebResponse)wex.Response;
                    if (r == null)
                    {
                        BWSysUtils.uiOp(View,
                            () =>
                            {
                                UIController.handleLoginError(BWError.Code.SYS_WEB_APP_SERVER_UNREACHABLE);
                                UIController.showConnectionError(String.Format(Msg.UNKNOWN_WEB_SERVER, uri));
                                UIController.setIdle();
                            });
                        return false;
                    }

                    switch (r.StatusCode)
                    {
                        case HttpStatusCode.InternalServerError:
                            BWSysUtils.uiOp(View,
                                () =>
                                {
                                    UIController.handleLoginError(BWError.Code.SYS_BAD_UPDATE_CHECKER_RESPONSE);
                                    UIController.showConnectionError(Msg.BAD_CREDENTIAL_VERIFICATION);
                                    UIController.setIdle();
                                });
                            return false;
                        case HttpStatusCode.Unauthorized:
                            UIController.handleLoginError(BWError.Code.PREAUTH_BAD_MFA_CODE);
                            UIController.showConnectionError(Msg.BAD_MFA_CODE);
                            UIController.setIdle();
                            return false;
                        case HttpStatusCode.Forbidden:
                            // Optional number of seconds to wait, sent with a 403. Without it the
                            // method returns right after the credentials message.
                            String delay = r.GetResponseHeader("delay");

                            UIController.handleLoginError(BWError.Code.PREAUTH_BAD_CREDENTIALS);
                            UIController.showConnectionError(Msg.BAD_CREDENTIALS);
                            if (String.IsNullOrEmpty(delay))
                                return false;

                            UIController.setBusy("Wartezeit: " + delay + " sec");

                            // int.Parse runs outside the try block, so a non-numeric delay header
                            // reaches the caller as a FormatException.
                            int secondsLeft = int.Parse(delay);

                            Timer t = new Timer();
                            t.AutoReset = true;
                            t.Enabled = true;
                            t.Interval = TimeSpan.FromSeconds(1).TotalMilliseconds;
                            // Counts down once per second and shows the decremented value.
                            // Example: delay 3 shows 2, 1 and 0 on the first three ticks; the
                            // fourth tick finds 0, stops the timer and clears the error and busy
                            // state.
                            t.Elapsed += ( o, e) =>
                            {
                                if( secondsLeft-- > 0)
                                {
                                    Console.WriteLine( Msg.BAD_CREDENTIALS );
                                    BWSysUtils.uiOp(View, () => { UIController.setBusy("(Wartezeit: " + secondsLeft + " sec)" ); } );
                                }
                                else
                                {
                                    t.Stop();
                                    BWSysUtils.uiOp(View, () => { UIController.showConnectionError(""); UIController.setIdle(); } );
                                }
                            };
                            t.Start();
                            return false;
                        default:
                            BWSysUtils.uiOp(View,
                                () =>
                                {
                                    // The HTTP status is negated to look up an error code; for
                                    // example 404 becomes -404 and is raised only if BWError.Code
                                    // defines it. The switch then breaks, and the method returns
                                    // false at the end.
                                    int code = -(int)r.StatusCode;
                                    if (Enum.IsDefined(typeof(BWError.Code), code))
                                        UIController.handleLoginError((BWError.Code)code);
                                    UIController.showConnectionError("Fehler bei der Authentifizierung am Server: " + vipWebUri.Host);
                                    UIController.setIdle();
                                });
                            break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Prints only the seconds and milliseconds of the current time, unpadded, e.g. begin sc:
        /// 7:250, so it can only compare steps within one minute.
        /// </summary>
        void logTime(string msg)
        {
            DateTime now = DateTime.Now;
            Console.WriteLine(msg + ": " + String.Format("{0}:{1}", now.Second, now.Millisecond));
        }

        /// <summary>
        /// Builds the settings that initCef passes to InitializeAsync, so the locale, cache path
        /// and custom schemes are fixed once for the whole process.
        /// </summary>
        CefSettings createCefSettings()
        {
            CefSettings settings = new CefSettings();

            settings.SetOffScreenRenderingBestPerformanceArgs();
            settings.CefCommandLineArgs.Add("enable-media-stream");
            settings.CefCommandLineArgs.Add("disable-popup-blocking");
            settings.Locale = "de";
            settings.EnablePrintPreview();
            settings.CachePath = BWConfig.CefSharpDir;

            settings.RegisterScheme(new CefCustomScheme { SchemeName = BackgroundSchemeHandlerFactory.SchemeName, SchemeHandlerFactory = new BackgroundSchemeHandlerFactory() });
            settings.RegisterScheme(new CefCustomScheme { SchemeName = ResourceSchemeHandlerFactory.SchemeName, SchemeHandlerFactory = new ResourceSchemeHandlerFactory() });
            settings.RegisterScheme(new CefCustomScheme { SchemeName = MailtoSchemeHandlerFactory.SchemeName, SchemeHandlerFactory = new MailtoSchemeHandlerFactory() });
            settings.RegisterScheme(new CefCustomScheme { SchemeName = ExternalBrowserSchemeHandlerFactory.SchemeName, SchemeHandlerFactory = new ExternalBrowserSchemeHandlerFactory() });
            return settings;
        }

        void initSessionCookie(BWSession ses, string launchUrl)
        {
            if (!string.IsNullOrEmpty(ses.SessionCookie))
            {
                try
                {
                    logTime("begin set session cookie");

                    var mgr = Cef.GetGlobalCookieManager(null);
                    var c = new CefSharp.Cookie();
                    var parts = ses.SessionCookie.Split(';');
                    var nv = parts[0].Split('=');

                    c.Name = nv[0].Trim();
                    c.Value = nv[1].Trim();

                    var url = launchUrl.Substring(0, launchUrl.LastIndexOf('/') + 1);

                    c.Domain = new Uri(url).Host;
                    mgr.SetCookie(url, c, null);

                    logTime("end set session cookie");
                }
                catch (Exception ex)
                {
                    BWLog.error(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Initialises Chromium once per process; later calls return true at once. The three hot
        /// keys are registered only after the first successful init, so they are not added twice.
        /// They read Browser and Scripter when the key is pressed.
        /// </summary>
        async Task<bool> initCef()
        {
            if (Cef.IsInitialized == true)
                return true;

            logInitCycle("CefBrowser wird initialisiert...");

            if ( ! await Cef.InitializeAsync(createCefSettings(), true, null) )
            {
                logInitCycleError("CefBrowser Initialisierung fehlgeschlagen");
                return false;
            }

            logInitCycle("CefBrowser fertig initialisiert");

            // Shift+F4 opens the developer tools, Shift+F6 shows getWebServerInfo in a message
            // box, and Shift+Ctrl+R releases the page's busy lock.
            BWHotKeyHook.addEntry(new BWHotKeyEntry(Keys.Shift | Keys.F4, "showDevTools",
                (root, c) =>
                {
                    Browser.ShowDevTools();
                    return true;
                }));

            BWHotKeyHook.addEntry(new BWHotKeyEntry(Keys.Shift | Keys.F6, "showServerDetails",
                (root, c) =>
                {
                    BWMessageBox.Show(View, BWMessageBoxType.INFO, "Server-Details", getWebServerInfo(), DialogResult.OK);
                    return true;
                }));

            BWHotKeyHook.addEntry(new BWHotKeyEntry(Keys.Shift | Keys.Control | Keys.R, "releaseBusyLock",
                (root, c) =>
                {
                    Scripter.releaseBusyLock();
                    return true;
                }));
            return true;
        }

        /// <summary>
        /// Popups aimed at the frame name sysbrowser are always cancelled; if their URL is absolute
        /// http or https, it is opened with the system's default handler instead. All other popups
        /// are created normally.
        /// </summary>
        void makeSysBrowserAware( ChromiumWebBrowser browser )
        {
            LifeSpanHandler spanHandler = new LifeSpanHandler(null);

            spanHandler.OnBeforePopupCreated((chromiumWebBrowser, ibrowser, frame,
                        targetUrl, targetFrameName, targetDisposition, userGesture, browserSettings) =>
            {
                if (targetFrameName.Equals("sysbrowser"))
                {
                    if (isWebUrl(targetUrl))
                        Process.Start(targetUrl);
                    return PopupCreation.Cancel;
                }
                return PopupCreation.Continue;
            });

            browser.LifeSpanHandler = spanHandler;
        }

        /// <summary>
        /// Accepts absolute http and https URLs only; mailto, file and relative URLs give false.
        /// </summary>
        private static bool isWebUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Returns a browser whose initial load of urlVipWeb has finished, or throws with a
        /// diagnostic text. The session cookie is set before the browser exists, so the first
        /// request can carry it. The browser is added with no size and undocked until b5Login docks
        /// it. The wait is bounded by ceftimeout, 60000 ms by default.
        /// </summary>
        async Task<ChromiumWebBrowser> initBrowser(BWSession ses, Control.ControlCollection cc)
        {
            if (!await initCef())
            {
                throw new Exception("CefBrowser: init error");
            }

            // Requires a urlVipWeb entry in _loginData, which the login callbacks add before
            // mapContentContainer runs.
            String launchUrl = _loginData["urlVipWeb"];

            logInitCycle("VipWeb wird geladen...");

            // The cookie must be stored before the browser is constructed with launchUrl, because
            // construction starts the first request.
            initSessionCookie(ses, launchUrl);

            ChromiumWebBrowser wb = new ChromiumWebBrowser(launchUrl);

            CefSharpSettings.WcfEnabled = true;

            wb.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // Scripter is assigned here, as the page's vipClient object, before the page finishes
            // loading; Browser is only set later by the caller.
            wb.JavascriptObjectRepository.Register("vipClient", Scripter = new BWHybridScripter(this, wb), false, BindingOptions.DefaultBinder);

            wb.RequestHandler = new CefSharpRequestHandler();
            wb.FocusHandler = new CefSharpFocusHandler();
            wb.MenuHandler = new CefSharpMenuHandler();
            wb.JsDialogHandler = new CSDialogHandler();
            wb.DownloadHandler = new CSDownloadHandler();

            makeSysBrowserAware(wb);

            // cefhack hack
            wb.Dock = DockStyle.None;
            wb.Size = Size.Empty;

            // The logcef values true and file both forward console messages to CefConsoleLogger.
            if (Array.IndexOf(new[] { "true", "file" }, StartParams.getParam(StartParams.ParamKey.logcef, "false")) >= 0)
            {
                wb.ConsoleMessage += Browser_ConsoleMessage;
            }
            cc.Add(wb);

            Task<LoadUrlAsyncResponse> tl = wb.WaitForInitialLoadAsync();

            int to = BWSubsys.Default.getValue(60000, "ceftimeout" );

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("CEFBrowser load error:");
            sb.AppendLine("url: " + launchUrl);

            // A load that completes within the timeout returns the browser whatever its result.
            // The error-code check below only runs if the task completes after Wait has given up.
            if ( tl.Wait(to))
            {
                logInitCycle("VipWeb fertig geladen");
                return wb;
            }
            else sb.AppendLine("Timeout beim Laden der Cef Startseite: " + to + " ms");

            if (tl.IsCompleted)
            {
                sb.AppendLine("Task-Status: " + tl.Status.ToString());

                if (tl.Result != null)
                {
                    if (tl.Result.ErrorCode == CefErrorCode.None && tl.Result.HttpStatusCode == (int)HttpStatusCode.OK)
                    {
                        logInitCycle("VipWeb fertig geladen");
                        return wb;
                    }
                    else
                    {
                        sb.AppendLine("errorcode: " + tl.Result.ErrorCode);
                        sb.AppendLine("httpstatuscode: " + tl.Result.HttpStatusCode);
                    }
                }
            }
            else sb.AppendLine("Task nicht abgeschlossen, kein Zugriff auf Result möglich");

            logInitCycleError("VipWeb konnte nicht geladen werden");
            // The message carries the URL and the collected status lines; mapContentContainer's
            // continuation logs it and shows it to the user.
            throw new Exception(sb.ToString());
        }

        /// <summary>
        /// Moves View into the collapsed Panel2 of a new horizontal split container, and gives
        /// Panel1 the browser. The container takes View's place in the parent. The browser is built
        /// asynchronously; on success the continuation sets Browser, copies txShellPrc and calls
        /// b5Login. On failure it logs a fatal error and shows the first inner exception. The
        /// container is returned before the browser is ready.
        /// </summary>
        Control mapContentContainer(BWSession ses)
        {
            ensureWindowToFront(View.FindForm());

            Control p = View.Parent;
            p.Controls.Remove(View);

            SplitContainer spc = new SplitContainer();
            spc.Dock = DockStyle.Fill;
            spc.Orientation = Orientation.Horizontal;
            spc.Panel2Collapsed = true;
            spc.SplitterWidth = 1;
            spc.FixedPanel = FixedPanel.Panel1;
            spc.IsSplitterFixed = true;

            spc.Panel2.Controls.Add(View);
            p.Controls.Add(spc);

            _spc = spc;

            logInitCycle( "VIPWeb-Server wird eingebunden...");
            // Starts at 0; b5Login sets the final height once the web login is done.
            spc.SplitterDistance = 0;

            Cursor.Current = Cursors.AppStarting;

            #pragma warning disable

            initBrowser(ses, spc.Panel1.Controls).ContinueWith((tb) =>
            {
                if (tb.Exception != null)
                {
                    // The faulted task wraps the exception from initBrowser, so its first inner
                    // exception carries the diagnostic message.
                    Exception bex = tb.Exception.InnerException;
                    BWLog.fatalError(bex.Message, bex);
                    BWSysUtils.uiOp(View, () => UIController.showError(bex.Message));
                }
                else
                {
                    Browser = tb.Result;
                    if (_loginData.ContainsKey("txShellPrc"))
                    {
                        Scripter.TxShellPrc = _loginData["txShellPrc"];
                    }
                    b5Login();
                }
            });
            #pragma warning restore

            return spc;
        }

        void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            CefConsoleLogger.Default.log(e);
        }

        private void mainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Sends the close flag to the page while the form is closing, without waiting for the
            // script.
            if (Browser != null)
            {
                cefCloseGrantAndThen( a => { } );
            }
        }

        /// <summary>
        /// Runs after the form has gone. It shuts Chromium down and disposes the pipe without
        /// sending a stop message; only reset sends that.
        /// </summary>
        private void mainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (Cef.IsInitialized == true)
                Cef.Shutdown();

            if (_pipeClient != null)
            {
                _pipeClient.Dispose();
                _pipeClient = null;
            }
        }

        /// <summary>
        /// Logs the step with a timestamp and shows it as the busy text on the UI thread.
        /// </summary>
        void logInitCycle( String msg)
        {
            logTime(msg);
            BWSysUtils.uiOp(View, () => { UIController.setBusy(msg); });
        }

        /// <summary>
        /// Logs the failed step with a timestamp and shows it as an error on the UI thread.
        /// </summary>
        void logInitCycleError(String msg)
        {
            logTime(msg);
            BWSysUtils.uiOp(View, () => { UIController.showError(msg); });
        }

        /// <summary>
        /// Acts only on a minimized form: restores it, shows it and activates it; any other window
        /// state is left alone.
        /// </summary>
        private void ensureWindowToFront(Form f)
        {
            if (FormWindowState.Minimized == f.WindowState)
            {
                f.WindowState = FormWindowState.Normal;
                f.Show();
                f.Activate();
            }
        }

        /// <summary>
        /// Needs Scripter, Browser, _spc and the _loginData entries usr, pwd, pid3x and
        /// sessionCookie. It registers the client in the page, then logs in on the web side with
        /// por when present (adding sdmode mag_tr) or null otherwise. After that it docks the
        /// browser, sets the splitter to 122, clears busy and shows a status text that is cleared
        /// again 3000 ms later.
        /// </summary>
        void b5Login()
        {
            logTime("vip web up");

            logInitCycle("Anmeldung am VIPWeb-Server...");
            Scripter.hybridCall("registerVipClient()");

            Dictionary<String, String> props = new Dictionary<string, string>();

            props.Add("pid3x", _loginData["pid3x"]);
            props.Add("sessionCookie", _loginData["sessionCookie"]);

            if (_loginData.ContainsKey("por"))
            {
                props.Add("sdmode", "mag_tr" );
                Scripter.b5Login(_loginData["usr"], _loginData["pwd"], _loginData["pid3x"], _loginData["por"], props);
            }
            else Scripter.b5Login(_loginData["usr"], _loginData["pwd"], _loginData["pid3x"], null, props);

            logTime("vip web logged in");

            BWSysUtils.uiOp(View, () =>
            {
                ensureWindowToFront(_spc.FindForm());
                Cursor.Current = Cursors.Default;

                _spc.SplitterDistance = getScaledVpHeight();
                Browser.Dock = DockStyle.Fill;
                UIController.setIdle();
                UIController.setProcStatus("Hybrid-Modus aktiv");
            });

            BWSysUtils.processLater( 3000, View, (p) =>
            {
                BWSysUtils.uiOp(View, () => { UIController.setProcStatus(""); } );
            });
        }

        /// <summary>
        /// Acts only on the main frame. Status 200 starts the web login; any other status shows a
        /// connection error box with the code and sets a process error.
        /// </summary>
        void _wb_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            logTime("vip web frame loaded: " + e.HttpStatusCode);
            if (!e.Frame.IsMain)
                return;

            switch (e.HttpStatusCode)
            {
                case (int)HttpStatusCode.OK:
                    b5Login();
                    break;
                default:
                    BWSysUtils.uiOp(View, () =>
                   {
                       String msg = String.Format("Der VIPWeb-Server ist nicht erreichbar (code {0})", e.HttpStatusCode);
                       BWMessageBox.Show(View, BWMessageBoxType.ERROR, "Verbindungsfehler", msg, DialogResult.OK);
                       UIController.setProcError("VIPWeb-Server nicht erreichbar");
                   });
                    break;
            }
        }

        int getScaledVpHeight()
        {
            // A fixed 122 pixels; nothing here adjusts it for the display.
            return 122;
        }

        /// <summary>
        /// Returns false while the browser has not been created. Otherwise it returns true; only
        /// code 0 is passed on to the page, and other codes are accepted without action.
        /// </summary>
        public override bool exitRequest(int code, string msg)
        {
            if (Scripter == null)
            {
                return false;
            }
            switch (code)
            {
                case 0:
                    Scripter.exitRequest(code, msg);
                    break;
            }
            return true;
        }

        public void resetAppService()
        {
            // reset has to run first, because it sends the stop message through the pipe that is
            // disposed below.
            reset();
            if (_pipeClient != null)
            {
                _pipeClient.Stop();
                _pipeClient.Dispose();
                // Clearing the field lets the next startAppServer create a new pipe.
                _pipeClient = null;
            }
        }

        public void reset()
        {
            // A stop is sent only when a service state was actually reported and appsmode is not
            // ignore. In that branch _pipeClient must be non-null.
            switch (_apServiceState)
            {
                case AppServiceState.CONTROLLER_ISSUE:
                case AppServiceState.NOSERVICE:
                    break;
                default:
                    if (!StartParams.getParam(StartParams.ParamKey.appsmode, "").Equals("ignore"))
                    {
                        // Tells the page to ignore the coming loss of the server connection before
                        // the stop is sent.
                        if ( Scripter != null)
                            Scripter.IgnoreConnectionLoss = true;
                        _pipeClient.emit(
                            new PipeMsg(PipeMsg.Code.SERVICE_STOP_SERVER, WEB_APP_SERVER_OFFLINE)
                            );
                    }
                    break;
            }

            // Always returns to the start states, so initAppServer can start again and scLogin
            // refuses logins until WEB_RUNNING arrives.
            _apServiceState = AppServiceState.NOSERVICE;
            _apServerState = AppServerState.PROCESSING;
        }

        /// <summary>
        /// Logs out of the page first, stops the application server, then runs the base shutdown.
        /// The pipe itself stays open here.
        /// </summary>
        public override void shutdown()
        {
            if (Scripter != null)
            {
                Scripter.IgnoreConnectionLoss = true;

                Scripter.logoutFx();
            }
            reset();

            base.shutdown();
        }

        public override void openDialog(BWDialog dlg, Size sz, Control parent, BWDialog owner)
        {
            base.openDialog(dlg, sz, parent, owner);

            if (dlg.modal && parent == null)
            {
                // Only top-level modal dialogs get the close adapter and the modal marking.
                applyCloseAdapter(dlg);
                BWLog.dbg("Open dialog: " + (String.IsNullOrEmpty(dlg.title) ? "Unknown" : dlg.title));

                // Marks the page as modal while a top-level modal dialog is open; the browser is
                // disabled only when the dialog has an owner. Before the browser is there, neither.
                if (Scripter != null)
                    Scripter.setTxModal(true);
                // master dialog disable cefbrowser
                if (owner != null && Browser != null)
                {
                    Browser.Enabled = false;
                }
            }
        }

        /// <summary>
        /// For modal popups the page is marked modal and the browser is disabled, provided Scripter
        /// exists.
        /// </summary>
        public override void openPopupDialog(BWDialog dlg)
        {
            base.openPopupDialog(dlg);
            if (dlg.modal)
            {
                BWLog.dbg("Open popupdialog: " + (String.IsNullOrEmpty(dlg.title) ? "Unknown" : dlg.title));
                if (Scripter == null)
                    return;
                Scripter.setTxModal(true);
                Browser.Enabled = false;
            }
        }

        /// <summary>
        /// Undoes openPopupDialog for modal popups: the page's modal flag is cleared and the
        /// browser is enabled again.
        /// </summary>
        public override void popupDlgClosed(BWDialog dlg)
        {
            if (dlg.modal && Scripter != null)
            {
                Scripter.setTxModal(false);
                Browser.Enabled = true;
            }
        }

        /// <summary>
        /// Looks up the process by its handle in the session before delegating. A modal popup
        /// process re-enables the browser and clears the page's modal flag first.
        /// </summary>
        public override int unregisterProcess(BWSession s, BWPrcInfo pi)
        {
            BWPrcInfo pii = s.getProcess(pi.ProcessHandle);
            if (pii.isModalPopup())
            {
                Scripter.setTxModal(false);
                Browser.Enabled = true;
            }
            return base.unregisterProcess(s, pi);
        }

        /// <summary>
        /// If the dialog has a _cancelAppClose element, its clicked event is forced synchronous and
        /// given a Click handler. That handler closes the dialog, disables the main form and shows
        /// a shutdown busy message. Any exception, for example when the element is not a BWCtrl, is
        /// logged and the dialog opens without the adapter.
        /// </summary>
        private void applyCloseAdapter(BWDialog dlg)
        {
            try
            {
                BWElement appCloseBtn = dlg.lookupElement("_cancelAppClose");
                if (appCloseBtn != null)
                {
                    // hack: turn synchronous on
                    BWEvent click = appCloseBtn.Events.getEvent("clicked");
                    click.Sync = EventSync.Synchronous;

                    click.addHandler((BWCtrl)appCloseBtn, "Click", new EventHandler((o, e) =>
                    {
                        popupDlgClosed(dlg);
                        DlgContainer.closeDialog(dlg.Id);

                        View.FindForm().Enabled = false;

                        Cursor.Current = Cursors.AppStarting;
                        UIController.setBusy("Anwendung wird beendet...");
                    }));
                }
            }
            catch ( Exception ex )
            {
                BWLog.error(ex.Message, ex);
            }
        }
    }
}
