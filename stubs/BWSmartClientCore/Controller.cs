// Replacement of the BWSmartClientCore client library (not available here): controller, sessions and processes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BWSmartClientCore
{
    public delegate void SessionInitDelegate(BWSession s);
    public delegate void ComBusyDelegate(bool busy);
    public delegate void CmdBusyDelegate(bool state, object bhandle);
    public delegate void PrcBusyDelegate(BWPrcInfo pi, bool state, TabBusyLevel level);
    public delegate void SessionDiedDelegate();
    public delegate void ComErrorDelegate(BWSession s, BWError.Code err, Exception x);

    public enum TabBusyLevel { NONE, CURRENT_PROC, SESSION }

    /// <summary>
    /// What the controllers ask of the main window.
    /// </summary>
    public interface BWControllerUIIfc
    {
        void setBusy(string text);
        void setIdle();
        void setComBusy(bool busy);
        void setProcStatus(string text);
        void setProcProgress(int perc);
        void setProcError(string text);
        bool needsButtonRenderPatch();
        void updateUserData(string user, string passwd, bool auto, bool restart);
        void showConnectionInfo(string uri, long sid);
        void sessionDied();
        void handleLoginError(BWError.Code err);
        void showConnectionError(string error);
        void setInactive();
        void setConnected(string uri);
        void triggerEvent(string name, Hashtable args);
        void setTitle(string title);
        void setLogo(Image logo);
        void loggedOut();
        void showStatus(string s);
        void showError(string s);
    }

    /// <summary>
    /// Runs the sessions of the client against the application server: login, commands, and the
    /// server's events, which reach UIController.triggerEvent on the UI thread.
    /// </summary>
    public class BWController
    {
        public static Hashtable _globalDict = new Hashtable();

        BWContentPane _view;

        public BWControllerUIIfc UIController { get; private set; }
        public List<BWSession> Sessions { get; private set; }
        public BWSession CurrentSession { get; private set; }
        public BWSession MainSession { get; private set; }
        public BWDialogContainer DlgContainer { get; private set; }
        public int CountSessions { get { return Sessions.Count; } }

        public BWContentPane View
        {
            get { return _view; }
            set
            {
                _view = value;
                _view.Controller = this;
                _view.UIController = UIController;
            }
        }

        public BWController(BWControllerUIIfc ui)
        {
            UIController = ui;
            Sessions = new List<BWSession>();
            DlgContainer = new BWDialogContainer();
        }

        /// <summary>
        /// Reads the configuration the controllers rest on before the first window. Text layout
        /// is set up here on the UI thread: under Mono it breaks when a second thread (the
        /// splash) sets it up at the same time.
        /// </summary>
        public static void initConfig(string[] args)
        {
            BWLog.dbgFileLog("Start: " + string.Join(" ", args.Skip(1)), null);
            BWConfig.Com.getValue(string.Empty, "conmode");
            TextRenderer.MeasureText(BWVersion.AppVersion, Control.DefaultFont);
        }

        /// <summary>
        /// The login page has loaded and logins may begin.
        /// </summary>
        public virtual void initLogin()
        {
        }

        /// <summary>
        /// Runs op on the thread of the content pane, later when called from another thread.
        /// </summary>
        internal void ui(Action op)
        {
            if (_view != null && _view.IsHandleCreated && _view.InvokeRequired)
                _view.BeginInvoke(op);
            else
                op();
        }

        /// <summary>
        /// Logs in at the application server uri. Returns -1 at once for a call that cannot be
        /// made, else 0; the result reaches the UI and initCallback (null on failure).
        /// </summary>
        public virtual int scLogin(string uri, string user, string passwd, string token, int lang, int timeout, bool sync,
            string clientSpec, string shellProc, string clientID, String foreignKey, SessionInitDelegate initCallback)
        {
            Uri u;
            if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out u))
            {
                UIController.handleLoginError(BWError.Code.CONNECTION_FAILED);
                UIController.showConnectionError("Unbekannter Server: " + uri);
                return -1;
            }
            UIController.setBusy("Anmeldung an " + BWSysUtils.buildPath(uri, string.Empty) + "...");
            Action login = () =>
            {
                BWSession s = null;
                BWError.Code err = BWError.Code.OK;
                string msg = null;
                try
                {
                    JObject res = BWSession.request(uri, "login", new JObject
                    {
                        ["user"] = user, ["password"] = passwd, ["token"] = token, ["lang"] = lang, ["client"] = clientSpec,
                        ["shellProc"] = shellProc, ["clientID"] = clientID, ["foreignKey"] = foreignKey
                    }, timeout);
                    s = new BWSession(this, uri, user, passwd, res);
                }
                catch (BWServerException x)
                {
                    err = x.Code;
                    msg = x.Message;
                }
                catch (Exception x)
                {
                    BWLog.error("Login at " + uri + " failed", x);
                    err = BWError.Code.CONNECTION_FAILED;
                    msg = "Server nicht erreichbar: " + uri;
                }
                ui(() => loginDone(s, err, msg, initCallback));
            };
            if (sync) login(); else Task.Run(login);
            return 0;
        }

        void loginDone(BWSession s, BWError.Code err, string msg, SessionInitDelegate initCallback)
        {
            UIController.setIdle();
            if (s == null)
            {
                UIController.handleLoginError(err);
                if (err == BWError.Code.CONNECTION_FAILED)
                    UIController.showConnectionError(msg);
                if (initCallback != null) initCallback(null);
                return;
            }
            Sessions.Add(s);
            if (MainSession == null) MainSession = s;
            CurrentSession = s;
            foreach (Control c in View.Controls.Cast<Control>().ToList())
                c.Dispose();
            UIController.showConnectionInfo(s.Uri, s.SessionID);
            UIController.setConnected(s.Uri);
            if (initCallback != null) initCallback(s);
            s.startEvents();
        }

        /// <summary>
        /// A server event of session s: the session keeps its process list, the UI gets the event.
        /// </summary>
        internal void fireEvent(BWSession s, string name, Hashtable args)
        {
            ui(() =>
            {
                if (!Sessions.Contains(s)) return;
                UIController.triggerEvent(name, args);
            });
        }

        public BWSession getSessionByGlobalID(string gsid)
        {
            return Sessions.Find(s => s.GlobalID == gsid);
        }

        public void selectSession(BWSession s)
        {
            if (s != null) CurrentSession = s;
        }

        public void registerProcess(BWSession s, BWPrcInfo pi)
        {
            if (s == null) return;
            s.Procs.RemoveAll(p => p.ProcessHandle == pi.ProcessHandle);
            s.Procs.Add(pi);
            if (pi.IsCurrent) s.setCurrent(pi);
            if (pi.Dialog == null && pi.Level == 0 && s == CurrentSession)
            {
                pi.Dialog = new BWDialog(pi.UniqueID, pi.DspName, new Panel());
                pi.Dialog._ctrl.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                openDialog(pi.Dialog, View.ClientSize, null, null);
                pi.showStep();
            }
        }

        /// <summary>
        /// False for a process that the session does not know yet.
        /// </summary>
        public bool updateProcess(BWSession s, BWPrcInfo pi)
        {
            BWPrcInfo known = s == null ? null : s.getProcess(pi.ProcessHandle);
            if (known == null) return false;
            known.update(pi);
            if (known.IsCurrent) s.setCurrent(known);
            return true;
        }

        public virtual int unregisterProcess(BWSession s, BWPrcInfo pi)
        {
            if (s == null) return 0;
            BWPrcInfo known = s.getProcess(pi.ProcessHandle);
            if (known != null)
            {
                s.Procs.Remove(known);
                if (known.Dialog != null) DlgContainer.closeDialog(known.Dialog.Id);
                if (s.CurrentProc == known) s.CurrentProc = null;
            }
            return s.Procs.Count;
        }

        public void cleanUpSession(BWSession s, bool notifyServer)
        {
            if (s == null) return;
            if (notifyServer) s.postCmd("logout", BWSession.LogoutState.RELOGIN.ToString());
            s.disposeComClient();
            // The window hears of the lost connection while it still knows the session.
            UIController.setConnected(null);
            foreach (BWPrcInfo pi in s.Procs.Where(p => p.Dialog != null))
                DlgContainer.closeDialog(pi.Dialog.Id);
            Sessions.Remove(s);
            if (MainSession == s) MainSession = Sessions.FirstOrDefault();
            if (CurrentSession == s) CurrentSession = MainSession;
        }

        public void cleanUpCurrentSession()
        {
            cleanUpSession(CurrentSession, false);
        }

        public void requestLogout(BWSession.LogoutState state, BWSession s)
        {
            s = s ?? CurrentSession;
            if (s != null) s.requestLogout(state);
        }

        public void logout(BWSession s, bool force)
        {
            if (s == null) return;
            s.requestLogout(BWSession.LogoutState.RELOGIN);
            if (force) cleanUpSession(s, false);
        }

        public void postCmd(string cmd)
        {
            if (CurrentSession != null) CurrentSession.postCmd(cmd);
        }

        /// <summary>
        /// Ends the application.
        /// </summary>
        public virtual void shutdown()
        {
            foreach (BWSession s in Sessions.ToArray())
                s.disposeComClient();
            Application.Exit();
        }

        public virtual bool exitRequest(int code, string msg)
        {
            return false;
        }

        /// <summary>
        /// Shows a dialog in its parent, the content pane, or as its own window when modal.
        /// </summary>
        public virtual void openDialog(BWDialog dlg, Size sz, Control parent, BWDialog owner)
        {
            DlgContainer.add(dlg);
            dlg._ctrl.Size = sz;
            dlg._ctrl.Dock = DockStyle.Fill;
            if (parent != null)
                parent.Controls.Add(dlg._ctrl);
            else if (dlg.modal)
                openPopupDialog(dlg);
            else
            {
                View.Controls.Add(dlg._ctrl);
                dlg._ctrl.BringToFront();
            }
        }

        public virtual void openPopupDialog(BWDialog dlg)
        {
            DlgContainer.add(dlg);
            Form f = new Form { Text = dlg.title, ClientSize = dlg._ctrl.Size, StartPosition = FormStartPosition.CenterParent };
            f.Controls.Add(dlg._ctrl);
            f.FormClosed += (o, e) => popupDlgClosed(dlg);
            f.Show(View.FindForm());
        }

        public virtual void popupDlgClosed(BWDialog dlg)
        {
        }
    }

    /// <summary>
    /// An error answer of the application server.
    /// </summary>
    public class BWServerException : Exception
    {
        public BWError.Code Code { get; private set; }

        public BWServerException(BWError.Code code, string msg) : base(msg)
        {
            Code = code;
        }
    }

    /// <summary>
    /// A session at the application server: JSON requests for commands, and a poll for its
    /// events.
    /// </summary>
    public class BWSession
    {
        public enum LogoutState { NO, RELOGIN, RESTART, SHUTDOWN, SESSION_DIED, RECYCLED }

        public event ComBusyDelegate OnComBusy;
        public event CmdBusyDelegate OnCmdBusy;
        public event PrcBusyDelegate OnPrcBusy;
        public event ComErrorDelegate OnComError;
        public event SessionDiedDelegate OnSessionDied;

        protected BWController _ctrl;
        string _passwd;
        Dictionary<string, object> _params = new Dictionary<string, object>();
        BlockingCollection<Action> _cmds = new BlockingCollection<Action>();
        volatile bool _closed;
        int _busy;

        public List<BWPrcInfo> Procs { get; private set; }
        public BWPrcInfo CurrentProc { get; set; }
        public int SessionID { get; private set; }
        public string GlobalID { get; private set; }
        public string Uri { get; private set; }
        public string User { get; private set; }
        public string SessionCookie { get; private set; }
        public Image SessionImage { get; set; }
        public LogoutState RequestLogout { get; set; }
        public BWImageCache ImageCache { get; private set; }
        public bool IsComActive { get { return _busy > 0; } }
        public bool Connected { get { return !_closed; } }

        protected BWSession(BWController c)
        {
            _ctrl = c;
            Procs = new List<BWPrcInfo>();
            ImageCache = new BWImageCache();
        }

        internal BWSession(BWController c, string uri, string user, string passwd, JObject login) : this(c)
        {
            Uri = uri;
            User = user;
            _passwd = passwd;
            SessionID = (int)login["sid"];
            GlobalID = (string)login["gsid"];
            SessionCookie = (string)login["cookie"];
            if (login["params"] is JObject p)
                foreach (var kv in p) _params[kv.Key] = kv.Value.ToObject<object>();
            Thread t = new Thread(() => { foreach (Action a in _cmds.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "BWSession commands" };
            t.Start();
        }

        /// <summary>
        /// POSTs body as JSON to uri/path (a GET without body) and answers the JSON reply; an
        /// error reply becomes a BWServerException with its code.
        /// </summary>
        internal static JToken requestAny(string uri, string path, JObject body, int timeout)
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(BWSysUtils.buildPath(uri, path));
            rq.Timeout = timeout;
            rq.ReadWriteTimeout = timeout;
            if (body != null)
            {
                rq.Method = "POST";
                rq.ContentType = "application/json";
                byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                using (Stream s = rq.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (WebResponse r = rq.GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                    return JToken.Parse(sr.ReadToEnd());
            }
            catch (WebException x) when (x.Response != null)
            {
                string text;
                using (StreamReader sr = new StreamReader(x.Response.GetResponseStream())) text = sr.ReadToEnd();
                BWError.Code code = BWError.Code.BAD_STATE;
                try { code = BWSysUtils.parseEnum((string)JObject.Parse(text)["error"], code); } catch (Exception) { }
                throw new BWServerException(code, text);
            }
        }

        internal static JObject request(string uri, string path, JObject body, int timeout)
        {
            return (JObject)requestAny(uri, path, body, timeout);
        }

        internal void startEvents()
        {
            Thread t = new Thread(pollEvents) { IsBackground = true, Name = "BWSession events" };
            t.Start();
        }

        void pollEvents()
        {
            while (!_closed)
            {
                try
                {
                    foreach (JObject ev in (JArray)requestAny(Uri, "events?sid=" + SessionID, null, 30000))
                    {
                        Hashtable args = new Hashtable();
                        foreach (var kv in (JObject)ev["args"]) args[kv.Key] = kv.Value.ToObject<object>();
                        args["GSID"] = GlobalID;
                        _ctrl.fireEvent(this, (string)ev["name"], args);
                        // The server ends the session after this event.
                        if ((string)ev["name"] == "sessionFinished") _closed = true;
                    }
                }
                catch (Exception x)
                {
                    if (_closed) return;
                    _closed = true;
                    BWServerException sx = x as BWServerException;
                    BWError.Code code = sx != null ? sx.Code : BWError.Code.CONNECTION_FAILED;
                    BWLog.error("Session " + SessionID + " lost", x);
                    _ctrl.ui(() => { if (OnComError != null) OnComError(this, code, x); });
                }
            }
        }

        void setBusy(bool busy)
        {
            bool changed = busy ? Interlocked.Increment(ref _busy) == 1 : Interlocked.Decrement(ref _busy) == 0;
            if (changed && OnComBusy != null) OnComBusy(busy);
        }

        /// <summary>
        /// Sends a command with its arguments to the server, in order, off the UI thread.
        /// </summary>
        public virtual void postCmd(string cmd, params object[] args)
        {
            if (_closed) return;
            object handle = CurrentProc != null ? CurrentProc.UniqueID : "";
            _cmds.Add(() =>
            {
                setBusy(true);
                if (OnCmdBusy != null) OnCmdBusy(true, handle);
                try
                {
                    request(Uri, "cmd", new JObject { ["sid"] = SessionID, ["cmd"] = cmd, ["args"] = new JArray(args.Select(a => Convert.ToString(a)).ToArray()) }, 30000);
                }
                catch (Exception x)
                {
                    BWLog.error("Command " + cmd + " failed", x);
                }
                finally
                {
                    setBusy(false);
                    if (OnCmdBusy != null) OnCmdBusy(false, handle);
                }
            });
        }

        public void startProcess(string name) { postCmd("startProcess", name); }
        public void selectProcess(int handle) { if (handle >= 0) postCmd("selectProcess", handle); }
        public void cancelProcess(int handle) { postCmd("cancelProcess", handle); }
        public void continueProcess(int handle) { postCmd("continueProcess", handle); }

        public void requestLogout(LogoutState state)
        {
            RequestLogout = state;
            postCmd("logout", state.ToString());
        }

        /// <summary>
        /// Calls done on the UI thread with true as soon as no request is running, or with false
        /// after timeout ms.
        /// </summary>
        public void waitComBusy(int timeout, Action<bool> done)
        {
            Task.Run(() =>
            {
                DateTime end = DateTime.Now.AddMilliseconds(timeout);
                while (IsComActive && DateTime.Now < end) Thread.Sleep(20);
                bool ready = !IsComActive;
                _ctrl.ui(() => done(ready));
            });
        }

        public T getResourceParam<T>(string name, T def)
        {
            object v;
            if (!_params.TryGetValue(name, out v) || v == null) return def;
            try { return (T)Convert.ChangeType(v, typeof(T)); }
            catch (Exception) { return def; }
        }

        public BWPrcInfo getProcess(int handle)
        {
            return Procs.Find(p => p.ProcessHandle == handle);
        }

        internal void setCurrent(BWPrcInfo pi)
        {
            foreach (BWPrcInfo p in Procs) p.IsCurrent = p == pi;
            CurrentProc = pi;
            if (pi.Dialog != null && pi.Dialog._ctrl.Parent != null) pi.Dialog._ctrl.BringToFront();
            if (OnPrcBusy != null) OnPrcBusy(pi, false, TabBusyLevel.CURRENT_PROC);
        }

        public bool filterMessage(Message m)
        {
            return false;
        }

        /// <summary>
        /// Unlocks the inactive session with the password of its login.
        /// </summary>
        public bool reactivate(string passwd)
        {
            return passwd == _passwd;
        }

        /// <summary>
        /// The session is given up: the window hears that it died and that it finished.
        /// </summary>
        public void propagateDeath()
        {
            RequestLogout = LogoutState.SESSION_DIED;
            disposeComClient();
            if (OnSessionDied != null) OnSessionDied();
            _ctrl.UIController.sessionDied();
            _ctrl.fireEvent(this, "sessionFinished", new Hashtable { { "GSID", GlobalID }, { "Reason", LogoutState.SESSION_DIED.ToString() } });
        }

        public void disposeComClient()
        {
            _closed = true;
            _cmds.CompleteAdding();
        }
    }

    /// <summary>
    /// The session of the menus and the toolbar: it stands for whatever session is current.
    /// </summary>
    public class BWProxySession : BWSession
    {
        public BWProxySession(BWController c) : base(c)
        {
        }

        public override void postCmd(string cmd, params object[] args)
        {
            if (_ctrl.CurrentSession != null) _ctrl.CurrentSession.postCmd(cmd, args);
        }
    }

    public class BWImageCache
    {
        Dictionary<string, Image> _images = new Dictionary<string, Image>();

        public void clear()
        {
            _images.Clear();
        }
    }
}
