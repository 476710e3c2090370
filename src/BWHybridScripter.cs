/*
 * Connects a WinForms host to a web page shown in a CefSharp browser. The C# side drives page
 * objects such as Hybrid, BSession, TabBar, ToolBar and BBusy by building JavaScript strings and
 * evaluating them. The page calls back through vipCall, which picks the public method whose
 * VipCallAttribute name equals the map's "Action" entry. The process list of the controller's
 * current session is the shared state, and the tab bar, a back-navigation history, the IsCurrent
 * flags and the active viewport type (bfive web or classic) are kept in step with it. Viewport
 * switches toggle a SplitContainer's Panel2Collapsed under a static lock, and going full screen
 * first hands the page a window capture to show as its background.
 */
using BWSmartClientCore;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalnoVio
{
    public partial class BWHybridScripter
    {
        /***************/
        /* CONSTRUCTOR */
        /***************/

        private ChromiumWebBrowser _wb;
        /// <summary>
        /// Supplies CurrentSession, the host View control, UIController and the logout and
        /// registration operations used throughout.
        /// </summary>
        private BWHybridController _ctrl;
        /// <summary>
        /// Callback id stored by vcRequestFullScreen; notifyFullScreen emits it back to the page
        /// once and then sets it to null, so each request is answered at most one time.
        /// </summary>
        private object _fsCb;

        /// <summary>
        /// Collects TabBar and ToolBar scripts, each line ended with ';', while _updDeferred is
        /// set, so they can later run as a single evaluation.
        /// </summary>
        private StringBuilder _deferBuffer = new StringBuilder();
        private bool _updDeferred;
        private BWPrcInfo _prcPor;

        /// <summary>
        /// When non-null, vcSessionEstablished posts a startProcess command with this name to the
        /// classic session.
        /// </summary>
        public String TxShellPrc { get; set; }
        /// <summary>
        /// Active viewport type, starting as bfive; it decides how selectTool routes commands,
        /// whether toolbar items are added and whether requestFullScreen has any effect.
        /// </summary>
        private PrcType _currentType = PrcType.bfive;
        /// <summary>
        /// Back-navigation stack of cloned process entries; clones are stored so later changes to
        /// live session entries do not alter the history.
        /// </summary>
        private BWHybridHistory _history = new BWHybridHistory();
        private bool _devToolsShown = false;
        /// <summary>
        /// Static, so one lock is shared by every instance; it serialises panelCollapse,
        /// setViewportWeb, setFullScreen and bgImageReady so the Panel2Collapsed checks and changes
        /// do not interleave.
        /// </summary>
        private static object _vpLocker = new object();
        /// <summary>
        /// Appended to the capture URL and incremented on each refreshBackground, so successive
        /// captures use distinct URLs such as vipcap0t.png, then vipcap1t.png.
        /// </summary>
        private int _snapCount = 0;

        /// <summary>
        /// Only stores references; no script reaches the page until the browser reports
        /// IsBrowserInitialized.
        /// </summary>
        public BWHybridScripter(BWHybridController ctrl, ChromiumWebBrowser wb)
        {
            _wb = wb;
            _ctrl = ctrl;
        }


        /// <summary>
        /// Set from the "Sid" entry when the page reports SessionEstablished.
        /// </summary>
        public int SidWeb { get; set; }

        /// <summary>
        /// When true, exitRequest shows nothing and performs no exit.
        /// </summary>
        public bool IgnoreConnectionLoss { get; set; }

        /*************/
        /* Property */
        /*************/

        private void Default_OnChange(bool updDeferred)
        {
            // Turning deferral on discards anything already buffered; turning it off sends the
            // whole buffer as one script and empties it. For example, two tabBarCall calls while
            // deferred produce "TabBar.a();" and "TabBar.b();" on separate lines, evaluated
            // together.
            _updDeferred = updDeferred;
            if (updDeferred)
                _deferBuffer.Clear();
            else
            {
                execScript(_deferBuffer.ToString());
                _deferBuffer.Clear();
            }
        }


        /// <summary>
        /// Returns false without evaluating when the browser is not yet initialized; otherwise it
        /// starts the evaluation and returns true at once without waiting. The callback m runs on
        /// the continuation only when the response reports Success, and it receives the script's
        /// return value.
        /// </summary>
        public bool execScript(string s, Action<Object> m = null)
        {
            if (!_wb.IsBrowserInitialized)
                return false;

            evalAsync(s).ContinueWith(res =>
            {
                if (res.Result.Success)
                    m?.Invoke(res.Result.Result);
            });

            return true;
        }

        private Task<CefSharp.JavascriptResponse> evalAsync(string s)
        {
            // Every script runs in the main frame.
            return _wb.GetMainFrame().EvaluateScriptAsync(s);
        }


        /// <summary>
        /// Unlike execScript, this path does not check IsBrowserInitialized, and when not deferring
        /// it discards the evaluation result.
        /// </summary>
        public void deferredExecScript(string s)
        {
            if (_updDeferred)
                _deferBuffer.AppendLine(s + ";");
            else
                evalAsync(s);
        }

        public void execScriptSync(string s)
        {
            // Blocks for at most 1000 ms; if the script takes longer, the method returns anyway
            // and the evaluation keeps running.
            evalAsync(s).Wait(1000);
        }

        public void hybridCall(string s)
        {
            execScript($"Hybrid.{s}");
        }

        public void sessionCall(string s, Action<Object> m = null)
        {
            execScript($"BSession.{s}", m);
        }

        /// <summary>
        /// Tab-bar and toolbar calls go through the deferred path, while hybridCall and sessionCall
        /// above always evaluate immediately.
        /// </summary>
        public void tabBarCall(string s)
        {
            deferredExecScript($"TabBar.{s}");
        }

        public void toolBarCall(string s)
        {
            deferredExecScript($"ToolBar.{s}");
        }

        /**************/
        /* PROC STUFF */
        /**************/

        public enum PrcType
        {
            /// <summary>
            /// Member order matters: exitRequest casts an int code to this enum, so 0 means bfive
            /// and 1 means classic. The names also round-trip through the Context and SubContext
            /// strings via ToString and Enum.TryParse.
            /// </summary>
            bfive,
            classic
        }

        public enum TbiState
        {
            /// <summary>
            /// updateToolbarItem maps enabled and disabled onto the item's "disabled" property, and
            /// on and off onto "checked".
            /// </summary>
            enabled,
            disabled,
            on,
            off
        }

        private void updateViewport()
        {
            // A bfive viewport collapses panel 2 and re-enables page scrolling; a classic viewport
            // expands it and turns on noscroll. The handler runs before the flag changes and only
            // when it actually differs.
            panelCollapse(_currentType == PrcType.bfive, (s) => { preventScrolling(!s); }, (s) => { });
        }

        private void updateType(PrcType t)
        {
            // Returns early when the type is unchanged, so panelCollapse only runs on a real
            // transition.
            if (_currentType == t)
                return;

            _currentType = t;
            updateViewport();
        }


        public void dumpProcs()
        {
            // Does nothing without a session; otherwise it prints a fixed-width table of all
            // processes to the console, with "*" marking the current one.
            if (_ctrl.CurrentSession == null)
                return;
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Procs[{0}]", _ctrl.CurrentSession.Procs.Count).AppendLine();
            sb.AppendFormat("{0,1} {1,-10} {2,-10} {3,-10} {4,-10} {5,-10} {6,-10} {7,20} {8,25}", " ", "handle", "visual", "master", "sub",
                "ctx", "subctx", "title", "access").AppendLine();
            _ctrl.CurrentSession.Procs.ForEach( pc => {
                sb.AppendFormat("{0,1} {1,-10} {2,-10} {3,-10} {4,-10} {5,-10} {6,-10} {7,20} {8,25}", pc.IsCurrent ? "*" : " ", 
                    pc.ProcessHandle, pc.VisualizationHints, pc.MasterHandle, pc.SubHandle,
                    pc.Context, pc.SubContext, pc.DspName, pc.LastAccessTime );
                sb.AppendLine();
            });
            
            Console.WriteLine(sb);
        }

        /*******************/
        /* PROC SELECTION  */
        /*******************/
        
        public void updateCurrent(params BWPrcInfo[] pis)
        {
            // 1. update header tabs
            Dictionary<int,bool> di = new Dictionary<int, bool>();
            // Groups processes under their tab handle, which is MasterHandle for sub-processes
            // (MasterHandle > -1) and ProcessHandle otherwise. IsCurrent values are OR-ed, so a
            // tab is active if any of its processes is current. Example: master 5 plus current sub
            // 9 with MasterHandle 5 gives di[5] = true and sends updateProcessState(5, 'active',
            // true).
            Array.ForEach(pis, (pi) => {
                int ph = pi.MasterHandle > -1 ? pi.MasterHandle : pi.ProcessHandle;
                if (di.ContainsKey(ph))
                    di[ph] |= pi.IsCurrent;
                else
                    di[ph] = pi.IsCurrent;
            });
            // contextualize tabitems
            foreach (var kvp in di)
            {
                string s = "updateProcessState({0}, '{1}', {2})";
                tabBarCall(String.Format(s, kvp.Key, "active", kvp.Value ? "true" : "false"));
            }

            // 2. set viewport-a props
            BWPrcInfo pic = Array.Find(pis, (pi) => pi.IsCurrent);
            // Only the first entry with IsCurrent set is used. When it is a sub-process, its
            // master records it through updateSubProc, with the type parsed from its Context and
            // defaulting to classic.
            if (pic!=null)
            {
                if (pic.MasterHandle > -1)
                {
                    PrcType t = BWSysUtils.parseEnum<PrcType>(pic.Context, PrcType.classic);
                    updateSubProc(_ctrl.CurrentSession.Procs.Find(p => p.ProcessHandle == pic.MasterHandle), pic.ProcessHandle, t);
                }

                // A parsable SubContext also stamps the access time and may switch the viewport;
                // the entry is passed to _history.toTop in either case.
                if (Enum.TryParse<PrcType>(pic.SubContext, out PrcType type))
                {
                    pic.LastAccessTime = System.DateTime.Now;
                    updateType(type);
                }

                _history.toTop(pic);
            }
            // Every update of tab states is followed by a console dump of the process table.
            dumpProcs();
        }

        private bool isPrcType(BWPrcInfo pi, PrcType t)
        {
            // An unparsable or null SubContext gives false rather than an exception.
            if (Enum.TryParse<PrcType>(pi.SubContext, out PrcType type))
                return type.Equals(t);
            return false;
        }

        private BWPrcInfo getMostRecentChild(int masterHandle)
        {
            // try find master
            List<BWPrcInfo> pil = _ctrl.CurrentSession.Procs.FindAll(
                pi => pi.MasterHandle == masterHandle);
            // Children are sorted newest LastAccessTime first, so pil[0] is the most recently used
            // child; with no children the master entry itself is returned.
            pil.Sort((p1, p2) => { return p2.LastAccessTime.CompareTo(p1.LastAccessTime); });

            if (pil.Count > 0)
                return pil[0];

            return _ctrl.CurrentSession.Procs.Find(pi => pi.ProcessHandle == masterHandle);
        }

        private BWPrcInfo lookupPrc(int pid)
        {
            // check if master first
            BWPrcInfo pi = _ctrl.CurrentSession.Procs.Find(p => p.MasterHandle == pid);
            // its a sub-process
            if (pi == null)
                pi = _ctrl.CurrentSession.Procs.Find(p => p.ProcessHandle == pid);
            return pi;
        }


        private List<BWPrcInfo> sortProcs()
        {
            // Sorts the session's list in place, newest first, so the order of
            // CurrentSession.Procs changes for every other reader.
            _ctrl.CurrentSession.Procs.Sort((p1, p2) => { return p2.LastAccessTime.CompareTo(p1.LastAccessTime); });
            return _ctrl.CurrentSession.Procs;
        }


        private BWPrcInfo mostRecentPrc()
        {
            // Returns null for an empty list; otherwise it returns the most recently accessed
            // entry that is not Invisible, or null when all entries are Invisible.
            if (_ctrl.CurrentSession.Procs.Count > 0)
            {
                sortProcs();
                return _ctrl.CurrentSession.Procs.Find(p => p.VisualizationHints != BWPrcInfo.VisualizationHint.Invisible);
            }
            else return null;
        }

        public void historyBack()
        {
            // The popped entry is selected with useHistory false, so going back does not push it
            // again; the back button state is refreshed even when the history was already empty.
            if (!_history.isEmpty())
                doSelectNextPrc(_history.pop(), false);
            updateBackButton();
        }

        public void toggleDevTools()
        {
            // Visibility is tracked in _devToolsShown rather than queried from the browser.
            if (_devToolsShown)
                _wb.CloseDevTools();
            else
                _wb.ShowDevTools();
            _devToolsShown = !_devToolsShown;
        }

        public void toggleClientConsole()
        {
            BWHotKeyHook.toggleTool("BWClientConsole");
        }


        public void releaseBusyLock()
        {
            // Clears the page's busy level named LA.
            execScript("BBusy.idle(BBusy.LA)");
        }


        private void updateBackButton()
        {
            // The #history-back button is disabled exactly when the history is empty.
            if (_history.isEmpty())
                execScript("$('#history-back').addClass('disabled')");
            else
                execScript("$('#history-back').removeClass('disabled')");
        }

        /*********************/
        /* ACTIONS BACK-PART */
        /*********************/
        public void cancelProcess(string name, string masterType, int masterId, string subType, int subId)
        {
            // Only masterId is used; the other arguments are ignored, and through lookupPrc a
            // sub-process of that master is cancelled when one exists.
            doCancelPrc(lookupPrc(masterId));
        }

        private void doCancelPrc(BWPrcInfo pi)
        {
            if (pi == null)
                return;

            scriptLog("Process cancel request: " + pi.PrcName);

            // Context chooses the route: bfive processes are killed by the page session, classic
            // ones by the classic session. An unparsable Context cancels nothing.
            if (Enum.TryParse<PrcType>(pi.Context, out PrcType type)) {
                switch (type)
                {
                    case PrcType.bfive:
                        sessionCall($"killPrc({pi.ProcessHandle})");
                        break;
                    case PrcType.classic:
                        _ctrl.CurrentSession.cancelProcess(pi.ProcessHandle);
                        break;
                }
            }
        }

        public void selectProcess(string name, string masterType, int masterId, string subType, int subId, bool useHistory)
        {
            // Only masterId is used, matched directly against ProcessHandle; an unknown handle
            // makes doSelectNextPrc return without doing anything.
            BWPrcInfo pi = _ctrl.CurrentSession.Procs.Find(pii => pii.ProcessHandle == masterId);
            doSelectNextPrc(pi, useHistory);
        }

        private void doSelectNextPrc(BWPrcInfo pi, bool useHistory)
        {
            if (pi == null) {
                return;
            }
            
            scriptLog("Process selected: " + pi.PrcName);

            // Processes whose PrcName starts with the fixed prefix get a startPrc call here,
            // whatever their SubContext.
            if (isPrcElan(pi))
            {
                sessionCall($"startPrc({jsQuote(pi.PrcName)})");
            }

            // Without a parsable SubContext nothing else happens, including the history update
            // further down.
            if (Enum.TryParse<PrcType>(pi.SubContext, out PrcType type))
            {
                switch (type)
                {
                    // For a bfive target the page session starts the process and the classic
                    // session is displaced.
                    case PrcType.bfive:
                        sessionCall($"startPrc({jsQuote(pi.PrcName)})");
                        sessionToBack(PrcType.classic);
                        break;
                    case PrcType.classic:
                        if (pi != null)
                        {
                            // For a classic target the header and toolbar are cleared first, so
                            // the old process's controls do not remain while the classic session
                            // switches to the sub-process handle.
                            removeHeaderContent();
                            clearToolbar();
                            _ctrl.CurrentSession.selectProcess(pi.SubHandle);
                            // Every entry's IsCurrent is cleared before pi's is set on the UI
                            // thread, leaving pi as the only current entry that updateCurrent
                            // reports as active.
                            _ctrl.CurrentSession.Procs.ForEach(p => p.IsCurrent = false);
                            BWSysUtils.uiOp(_ctrl.View, (() =>
                            {
                                pi.IsCurrent = true;
                                _ctrl.updateProcess(_ctrl.CurrentSession, pi);
                                updateCurrent(_ctrl.CurrentSession.Procs.ToArray());
                            }));
                            updateType(type);
                        }
                        break;
                }

                // adjust history
                if (useHistory)
                {
                    // Pushes a fresh clone looked up by handle, so the history holds a snapshot
                    // rather than the live entry.
                    _history.push(clonedPrcInfo(pi.ProcessHandle));
                    updateBackButton();
                }
            }
        }


        public void startWebProcess(string name, Hashtable args)
        {
            // The args are serialized to JSON and then quoted again as a JavaScript string, so the
            // page receives JSON text. For example, {a:1} gives
            // startPrcSerArgs("name","{\"a\":1}").
            string s = $"startPrcSerArgs({jsQuote(name)},{jsQuote(Newtonsoft.Json.JsonConvert.SerializeObject(args))})";
            // Full screen is requested before the start call; this only has an effect while the
            // classic viewport is active.
            requestFullScreen(true);
            sessionCall(s);
            sessionToBack(PrcType.classic);
        }


        /********************/
        /* ACTIONS FRONT-PART */
        /********************/

        public void selectTool(string name, int pid, int id, string cmd)
        {
            // Routing order: when the current process has the fixed prefix, the command always
            // goes to that process, and the classic session also gets a nop while the classic
            // viewport shows. Otherwise "F_POR" goes home, and remaining commands go to the page
            // or the classic session depending on _currentType.
            scriptLog("Tool selected: " + name);

            if (isCurrentElan())
            {
                // IMPORTANT: -1 as pid is explicitly allowed!
                sessionCall($"emitProcessCmd({pid},{jsQuote(cmd)},{id})");
                if (_currentType == PrcType.classic)
                    vcFlushClassic(null);
            }
            else if ("F_POR".Equals(cmd))
                vsGoHome();
            else switch (_currentType)
            {
                // A negative pid turns the command into a session-wide command.
                case PrcType.bfive:
                    // IMPORTANT: -1 as pid is explicitly allowed!
                    if (pid > -1)
                        sessionCall($"emitProcessCmd({pid},{jsQuote(cmd)},{id})");
                    else
                        sessionCall($"emitSessionCmd({jsQuote(cmd)},{id})");
                    break;
                case PrcType.classic:
                    switch (cmd)
                    {
                        default:
                            postClassicCmd(cmd);
                            break;
                    }
                    break;
            }
        }

        public void postClassicCmd(string cmd)
        {
            // A null command is dropped without reaching the classic session.
            if (cmd != null)
                _ctrl.CurrentSession.postCmd(cmd);
        }


        private bool isPrcElan(BWPrcInfo pi)
        {
            // A process counts as matching when its PrcName starts with the fixed prefix; a null
            // entry never matches.
            if (pi != null)
                return pi.PrcName.StartsWith(@"com.biss.five.vpv.vipweb.elan.VipPrcShadow");

            return false;
        }

        private bool isCurrentElan()
        {
            // False when no process is current, because isPrcElan returns false for null.
            return isPrcElan(getCurrentPrc());
        }

        /***********/
        /* LOGGING */
        /***********/
        private void scriptLog(string msg)
        {
        }

        private void vpLog(string msg, bool setLock)
        {
            // Each message carries the current thread's hash code, so lock and unlock lines from
            // different threads can be told apart.
            if (setLock)
                Console.WriteLine("VP_LOCK: " + msg + " " + System.Threading.Thread.CurrentThread.GetHashCode());
            else
                Console.WriteLine("VP_UNLOCK: " + msg + " " + System.Threading.Thread.CurrentThread.GetHashCode());
        }


        /****************/
        /* VIEWPORT OPS */
        /****************/
        private bool panelCollapse(bool state, ViewportHandler mp, ViewportHandler ma)
        {
            // Expanding (state false) is refused while a cached screen bitmap wider than 1 pixel
            // exists. Otherwise, when the flag differs, mp runs before and ma after the change on
            // the UI thread. The result is true only when a change was requested.
            lock (_vpLocker)
            {
                vpLog("panelCollapse " + state, true);
                scriptLog("Panel2Collapse: " + state);
                if (!state && ScreenCache.Blt.Width > 1)
                    return false;

                if (getContainer().Panel2Collapsed != state)
                {
                    BWSysUtils.uiOp(_ctrl.View, () =>
                    {
                        mp(state);
                        getContainer().Panel2Collapsed = state;
                        scriptLog("Panel2Collapse inner: " + state);
                        ma(state);
                    });

                    vpLog("panelCollapse " + state, false);
                    return true;
                }
                else
                {
                    vpLog("panelCollapse " + state, false);
                    return false;
                }
            }
        }

        private void snapBackground()
        {
            Control c = _ctrl.View;
            Bitmap canvas = ScreenCapture.CaptureWindow(c.Handle);
            ScreenCache.set(canvas);
        }

        private void setViewportClassic()
        {
            // Showing the classic viewport means leaving full screen, which expands panel 2.
            setFullScreen(false);
        }

        private void blankViewportClassic()
        {
            BWSysUtils.uiOp(_ctrl.View, () =>
            {
                // Assumes panel 2 holds at least one control and removes all children of the first
                // one.
                getContainer().Panel2.Controls[0].Controls.Clear();
            });
        }

        private void setViewportWeb()
        {
            // When panel 2 is visible, the cached capture is cleared and the panel collapsed on
            // the UI thread. When it is already collapsed, any pending full-screen callback is
            // answered with false.
            lock (_vpLocker)
            {
                SplitContainer cont = getContainer();
                if (cont != null && !cont.Panel2Collapsed)
                    BWSysUtils.uiOp(_ctrl.View, () =>
                    {
                        ScreenCache.clear();
                        getContainer().Panel2Collapsed = true;
                    });
                else
                    notifyFullScreen(false);
            }
        }

        private void blankViewportWeb()
        {
            // Empties the page's #main-content element.
            execScript("$('#main-content').empty();");
        }

        private void setFullScreen(bool state)
        {
            // Full screen (state true) means panel 2 collapsed. Going full screen only captures
            // the window and hands the image to the page; the collapse itself happens later in
            // bgImageReady once the image has loaded. With no container, or when the panel is
            // already in the requested state, a request for true is answered false.
            lock (_vpLocker)
            {
                vpLog("setFullScreen " + state, true);
                SplitContainer cont = getContainer();
                if (cont != null)
                {
                    if (cont.Panel2Collapsed != state)
                    {
                        BWSysUtils.uiOp(_ctrl.View, () =>
                        {
                            if (state)
                            {
                                snapBackground();
                                refreshBackground();
                            }
                            else
                            {
                                // Redraw is suspended while the panel expands and the cache is
                                // cleared, then restored with one Refresh, so the intermediate
                                // states are not painted.
                                Win32.enableRedraw(_ctrl.View, false);
                                getContainer().Panel2Collapsed = false;
                                preventScrolling(true);
                                ScreenCache.clear();
                                Win32.enableRedraw(_ctrl.View, true);
                                _ctrl.View.Refresh();
                            }
                        });
                    }
                    else if (state)
                        notifyFullScreen(false);

                    vpLog("setFullScreen " + state, false);
                }
                else {
                    if (state)
                        notifyFullScreen(false);
                }
            }
        }

        public void requestFullScreen(bool state)
        {
            // Only the classic viewport can change panels; in bfive a request for true is answered
            // false immediately, and a request for false is ignored.
            if (_currentType == PrcType.classic)
                setFullScreen(state);
            else  if (state)
                notifyFullScreen(false);
        }

        public void mailTo(string receiver, string subject)
        {
            string url;
            // Only the subject is URL-escaped, e.g. "a b" becomes subject=a%20b; the receiver is
            // inserted unchanged.
            if (String.IsNullOrEmpty(subject))
                url = String.Format("mailto:{0}", receiver);
            else
                url = String.Format("mailto:{0}?subject={1}", receiver, Uri.EscapeDataString(subject));
            System.Diagnostics.Process.Start(url);
        }

        /************************/
        /* SCRIPTER -> CALLBACK */
        /************************/

        public void bgImageReady()
        {
            // Reached from the page through the onload handler that refreshBackground sets on
            // #vip-capt. Scrolling is blocked, panel 2 is collapsed, and the pending callback is
            // answered true.
            lock (_vpLocker)
            {
                vpLog("bgImgReady", true);
                preventScrolling(true);
                BWSysUtils.uiOp(_ctrl.View, () =>
                {
                    getContainer().Panel2Collapsed = true;
                });

                vpLog("bgImgReady", false);
                notifyFullScreen(true);
            }
        }

        private void notifyFullScreen(bool b)
        {
            // One-shot: the stored id is emitted with the flag and then cleared. For example, id
            // "cb7" with true sends emit("cb7", true); with no stored id nothing is sent.
            if (_fsCb != null)
            {
                string cmd = $"emit({jsQuote(Convert.ToString(_fsCb))}, {b.ToString().ToLower()})";
                sessionCall(cmd);
                _fsCb = null;
            }
        }


        /*
         * CALLBACK FROM SCRIPTER
         */
        public void vipWebLoginError(string msg)
        {
            // Forwards the message to the page as a quoted argument of wappsServiceError.
            hybridCall($"wappsServiceError({jsQuote(msg)})");
            BWSysUtils.uiOp(_ctrl.View, () => { });
        }

        /*
         * CALLBACK FROM SCRIPTER
         */
        private void sessionToBack(PrcType t)
        {
            // Only the classic type is handled, by posting displaceSession to the classic session;
            // bfive does nothing.
            switch (t)
            {
                case PrcType.classic:
                    _ctrl.CurrentSession.postCmd("displaceSession");
                    break;
            }
        }


        public void setTxModal(bool state)
        {
            // Enabling modal mode is ignored while the classic viewport is active; disabling is
            // always forwarded.
            if (state && _currentType == PrcType.classic)
                return;

            hybridCall($"setTxModal({state.ToString().ToLower()})");
        }


        public void xPrcStarted(BWSession s, BWPrcInfo pi)
        {
            // Both arguments are ignored; any started process switches to the classic viewport and
            // clears the toolbar.
            updateType(PrcType.classic);
            clearToolbar();
        }

        /*!
         * add item to process tab bar and history
         */
        public bool addProcessTab(PrcType t, BWPrcInfo pi, bool closeable)
        {
            // Quotes are stripped from the name and label before they are quoted again for the
            // script. The history gets a clone of the session entry with the same handle, or a
            // clone of pi itself when the session has no such entry; the method always returns
            // true.
            scriptLog("Add TAB " + t);

            string s = "addProcessItem({0}, {1}, {2}, {3}, {4})";

            string name = trimQuotes(pi.PrcName);
            string label = makeTabLabel(pi.DspName);

            tabBarCall(String.Format(s, jsQuote(t.ToString()), jsQuote(name), pi.ProcessHandle, jsQuote(label), closeable ? "true" : "false"));

            // A process of no session is kept as it is.
            _history.push(clonedPrcInfo(pi.ProcessHandle) ?? (BWPrcInfo)pi.Clone());
        
            updateBackButton();
            return true;
        }

        private string trimQuotes(string s)
        {
            // Removes every double and single quote character, e.g. a'b"c becomes abc.
            return s.Replace("\"", "").Replace("'", "");
        }


        private string makeTabLabel(string lbl)
        {
            string s = trimQuotes(lbl);
            // The maximum length comes from the maxtablen start parameter, defaulting to 100. A
            // 120-character label becomes its first 100 characters plus "...", 103 in all.
            int tabLength = int.Parse(StartParams.getParam(StartParams.ParamKey.maxtablen, "100"));
            if (s.Length > tabLength)
                s = s.Substring(0, tabLength) + "...";
            return s;
        }

        private void selectNextPrc(BWPrcInfo pi)
        {
            // The argument is ignored; the most recently accessed visible process is selected
            // without adding a history entry.
            doSelectNextPrc(mostRecentPrc(), false);
        }


        /*!
        * remove item from tab bar and history
        * and select the most recent process
        */
        public bool removeProcessTab(BWPrcInfo pi)
        {
            // Only tab items are handled: the tab and history entry are removed, and unless the
            // process is a splash, the most recent remaining process is selected. Returns false
            // without changes for any other entry.
            if (pi.isTabItem())
            {
                int hdl = pi.ProcessHandle;

                string s = "removeProcessItem({0})";
                tabBarCall(String.Format(s, hdl));

                _history.remove(pi);
                updateBackButton();

                if (pi.VisualizationHints != BWPrcInfo.VisualizationHint.Splash)
                {
                    // have to clone prc due to mutex on list and ipc in doSelectPi
                    BWPrcInfo pii = (BWPrcInfo)pi.Clone();
                    selectNextPrc(pii);
                }


                return true;
            }
            return false;
        }


        public void updateProcessTabLabel(BWPrcInfo pi, string label)
        {
            string s = "updateProcessLabel({0}, {1})";

            string name = makeTabLabel(label);

            // Sub-processes address their master's tab, matching the grouping used by
            // updateCurrent.
            tabBarCall(String.Format(s, pi.MasterHandle > -1 ? pi.MasterHandle : pi.ProcessHandle, jsQuote(name)));
        }


        public void updateProcessTabType(BWPrcInfo pi, string type)
        {
            string s = "updateProcessType({0}, {1})";
            
            // Uses the same master-or-own tab handle rule as updateProcessTabLabel.
            tabBarCall(String.Format(s, pi.MasterHandle > -1 ? pi.MasterHandle : pi.ProcessHandle, jsQuote(type)));
        }


        /**************/
        /* TOOLS MGMT */
        /**************/

        public void clearToolbar()
        {
            // Goes through the deferred path like every other toolbar call.
            toolBarCall("clear()");
        }


        /**************/
        /* USER ACTIONS */
        /**************/
        public void txActionPerformed()
        {
            // Tells the page that the user acted, through touchSession.
            hybridCall("touchSession()");
        }

        /***************/
        /* MISC TOOLS */
        /***************/

        // HACK workaround to get rid of vertical and hor. scrollbars, onmousewheel as noscroll class
        private void preventScrolling(bool b)
        {
            // Example for b true: after whitespace removal the script is
            // "Hybrid.hideCapture(false);$('body').addClass('noscroll');". Removing all whitespace
            // only works because the script holds no literal that needs spaces.
            string script = @"
                Hybrid.hideCapture(" + (!b).ToString().ToLower() + @");
                $('body')." + (b ? "add" : "remove") + @"Class('noscroll');
            ";

            execScript(Regex.Replace(script, @"\s+", ""));

            // Turning noscroll on also clears the LA busy level.
            if (b)
                releaseBusyLock();
        }


        /*********/
        /* TOOLS */
        /*********/
        public void addToolbarItem(string src, string cls, Object id, string cmd, Object cid, Object tt)
        {
            // an id that is no integer is quoted
            if (!Int32.TryParse(Convert.ToString(id), out _))
                id = jsQuote(Convert.ToString(id));
            // Items are added only while the classic viewport shows a process without the fixed
            // prefix; otherwise the request is dropped. cid and tt are converted to strings and
            // quoted.
            if (!isCurrentElan() && _currentType == PrcType.classic)
                toolBarCall(String.Format("addItem({0},{1},{2},{3},{4},{5})", jsQuote(src), jsQuote(cls), id, jsQuote(cmd),
                    jsQuote(Convert.ToString(cid)), jsQuote(Convert.ToString(tt))));
        }

        public void updateToolbarItem(Object id, TbiState s)
        {
            // an id that is no integer is quoted
            if (!Int32.TryParse(id.ToString(), out _))
                id = jsQuote(id.ToString());

            // Placeholders: item id, property name in quotes, and a boolean.
            string script = "updateItem({0},'{1}',{2})";

            switch (s)
            {
                case TbiState.enabled:
                    toolBarCall(String.Format(script, id, "disabled", "false"));
                    break;
                case TbiState.disabled:
                    toolBarCall(String.Format(script, id, "disabled", "true"));
                    break;
                case TbiState.on:
                    toolBarCall(String.Format(script, id, "checked", "true"));
                    break;
                case TbiState.off:
                    toolBarCall(String.Format(script, id, "checked", "false"));
                    break;
            }

        }

        public void removeToolbarItem(Object id)
        {
            // Skipped when the current process has the fixed prefix; the id is quoted here even
            // when it is an integer.
            if (!isCurrentElan())
                toolBarCall($"removeItem({jsQuote(Convert.ToString(id))})");
        }

        private string jsQuote(string s)
        {
            // JSON serialization yields a JavaScript string literal with escapes, e.g. a"b becomes
            // "a\"b"; null becomes "".
            return Newtonsoft.Json.JsonConvert.SerializeObject(s ?? "");
        }

        public void b5Login(string usr, string pwd, string pid3x, string shellPrc, Dictionary<string, string> sArgs)
        {
            // sArgs is serialized to JSON and then quoted as a string, so the page receives JSON
            // text, as in startWebProcess.
            hybridCall($"login({jsQuote(usr)},{jsQuote(pwd)},{jsQuote(pid3x)},{jsQuote(shellPrc)},{jsQuote(Newtonsoft.Json.JsonConvert.SerializeObject(sArgs))})");
        }


        public void exitRequest(int code, string msg)
        {
            // The message box runs on the UI thread. The code is cast to PrcType, so 1 (classic)
            // exits including page logout, 0 (bfive) exits without it, and any other value only
            // shows the message.
            if (false == IgnoreConnectionLoss)
                BWSysUtils.uiOp(_ctrl.View, () =>
                {
                    MessageBox.Show(_ctrl.View, msg, "Achtung", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    switch ((PrcType)code)
                    {
                        case PrcType.classic:
                            performExit(true);
                            break;
                        case PrcType.bfive:
                            performExit(false);
                            break;
                    }
                });
        }

        public void logoutFx()
        {
            hybridCall("logout()");
        }

        private void performExit(bool includeFx)
        {
            // Order: page logout if requested, dev tools closed, app service reset, session logged
            // out, watchdog stopped, then the UI is told on its own thread.
            if (includeFx)
            {
                logoutFx();
            }
            _wb.CloseDevTools();
            _ctrl.resetAppService();
            _ctrl.logout(_ctrl.CurrentSession, true);
            BWActivityWatchdog.Default.stop();
            BWSysUtils.uiOp(_ctrl.View, () => { 
                _ctrl.UIController.loggedOut(); 
            });
        }

        private void performSwitch(string mode)
        {
            // Logs the page out and requests full screen before the controller switches mode.
            logoutFx();
            _wb.CloseDevTools();
            requestFullScreen(true);
            _ctrl.switchToMode(mode);
        }

        /********/
        /* HELP */
        /********/
        public void setBusy(int lvl)
        {
            // The level number is appended to the constant name, e.g. 2 gives
            // BBusy.waiting(BBusy.L2).
            execScript($"BBusy.waiting(BBusy.L{lvl})");
        }

        public void setIdle(int lvl)
        {
            // Uses the same name building as setBusy, e.g. 3 gives BBusy.idle(BBusy.L3).
            execScript($"BBusy.idle(BBusy.L{lvl})");
        }


        /***************/
        /* VIP METHODS */
        /***************/
        [AttributeUsage(AttributeTargets.All)]
        public class VipCallAttribute : Attribute {
            /// <summary>
            /// Marks a public method of the scripter as the handler for a page "Action" value;
            /// getVipMethod compares Name for exact equality.
            /// </summary>
            public VipCallAttribute(string name)
            {
                Name = name;
            }

            public virtual string Name { get; }
        }

        private System.Reflection.MethodInfo getVipMethod(Dictionary<string, object> map)
        {
            // A map without "Action" throws KeyNotFoundException. The search covers public methods
            // only and takes the first attribute match; "Action" is removed only on a match, so
            // the fallback still sees it.
            string name = map["Action"].ToString();
            System.Reflection.MethodInfo mi = GetType()
                .GetMethods()
                .SelectMany(mth => mth.GetCustomAttributes(typeof(VipCallAttribute), false).Cast<VipCallAttribute>(),
                            (mth, attrib) => new { mth, attrib })
                .Where(a => a.attrib.Name == name)
                .Select(a => a.mth)
                .FirstOrDefault();
            
            if (mi != null)
                map.Remove("Action");

            return mi;
        }

        public object vipCall(Dictionary<string, object> map)
        {
            // A found handler is invoked with the map as its single argument, and its return value
            // (null, a bool or a pid) goes back to the caller.
            System.Reflection.MethodInfo mi = getVipMethod(map);

            if (mi != null)
                return mi.Invoke(this, new Object[] { map });
            else
                return vipStdCall(map);
        }

        public object vipStdCall(Dictionary<string, object> map)
        {
            try
            {
                Enum.Parse(typeof(ScriptAction), map["Action"].ToString());
            }
            catch (ArgumentException) { return null; }
            

            return null;
        }

        public bool IsVipCall(Dictionary<string, object> map)
        {
            // Looks at the "call" key rather than "Action"; a map without it is never a vip call.
            if (map.ContainsKey("call"))
                return Enum.IsDefined(typeof(ScriptAction), map["call"].ToString());

            return false;
        }

        private Process doExecProgram(string name, string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            // The program map fills in the start info for name. The given args are quoted and
            // appended after any mapped arguments, with a space between them. A failed start
            // returns null instead of throwing.
            BWRemoteFileProcessor.applyProgMap(name, psi);

            string a = BWSysUtils.getQuotedCmdlineArgs(args);

            if (String.IsNullOrEmpty(psi.Arguments))
                psi.Arguments = a;
            else
                psi.Arguments = psi.Arguments + " " + a;

            try
            {
                return Process.Start(psi);
            }
            catch (Exception)
            {
                return null;
            }
        }


        public BWPrcInfo clonedPrcInfo(int ph)
        {
            // Returns null when there is no session or no entry with that handle; otherwise a
            // clone the caller can change without touching the session list.
            BWPrcInfo pi = _ctrl.CurrentSession == null ? null : _ctrl.CurrentSession.Procs.Find(pii => pii.ProcessHandle == ph);
            return pi != null ? (BWPrcInfo)pi.Clone() : null;
        }


        /*
         * update table props on record & web for extended flow control
         */
        private void updateSubProc(BWPrcInfo piMaster, int pidSub, PrcType tSub)
        {
            // Records the sub handle and its type on the master, then updates that master's tab; a
            // null master is ignored.
            if (piMaster != null)
            {
                piMaster.SubHandle = pidSub;
                piMaster.SubContext = tSub.ToString();

                string s = "updateSubProcess({0}, {1})";
                tabBarCall(String.Format(s, piMaster.ProcessHandle, piMaster.SubHandle));
                updateProcessTabType(piMaster, piMaster.SubContext);
            }
        }


        private bool isOffline()
        {
            // Compares the configuration value read with "offline" and "conmode" against the
            // string "offline".
            return "offline".Equals(BWConfig.Com.getValue("offline", "conmode"));
        }

        private bool hasNetworkConnection()
        {
            try
            {
                // The host comes from the pinghost start parameter with a fixed default. Only
                // PingException is caught; any other reply status counts as no connection.
                var reply = new System.Net.NetworkInformation.Ping().Send(StartParams.getParam(StartParams.ParamKey.pinghost, "8.8.8.8"));
                return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch (System.Net.NetworkInformation.PingException)
            {
                return false;
            }
        }

        public BWPrcInfo getCurrentPrc()
        {
            // Returns the first entry with IsCurrent set, or null when none is current.
            return _ctrl.CurrentSession.Procs.Find(pii => pii.IsCurrent);
        }


        public void resumeCurrent()
        {
            BWPrcInfo pi = getCurrentPrc();
            // Only a current process whose SubContext is classic makes the classic session
            // reselect its sub-process.
            if (isPrcType(pi, PrcType.classic))
                _ctrl.CurrentSession.selectProcess(pi.SubHandle);
        }


        private SplitContainer getContainer()
        {
            // The host View is expected two levels below a SplitContainer; any other layout gives
            // null.
            return _ctrl.View.Parent.Parent as SplitContainer;
        }

        /********/
        /* LOGO */
        /********/

        public bool IsLogoBusy { get; set; }
        public void setLogoBusy()
        {
            // Re-entry is guarded by IsLogoBusy, so only one polling task runs at a time.
            if (IsLogoBusy)
                return;

            IsLogoBusy = true;
            execScript("setLogoBusy()");
            // Polls every 500 ms until the session is gone or its communication is inactive, then
            // resets the logo.
            BWSysUtils.periodicTask((i) =>
                _ctrl.CurrentSession == null || !_ctrl.CurrentSession.IsComActive,  // until complete or null
                (r) => setLogoIdle(),  // run after completion
                TimeSpan.FromMilliseconds(500),  // and periodically every 500ms
                60);
        }


        public void setLogoIdle()
        {
            // Does nothing unless the logo is busy, so a repeated call sends no script.
            if (!IsLogoBusy)
                return;

            IsLogoBusy = false;
            execScript("setLogoIdle()");
        }


        /**********/
        /* MENÜS  */
        /**********/
        public void print()
        {
            // Prints the page in the browser.
            _wb.Print();
        }

        private void setBusyTimeout(int level, int timeout, Action<Object> a)
        {
            // After the timeout, the page is asked whether the level is still waiting; only if it
            // is, BBusy.idle(255) is sent and a runs. For example, level 2 with 5000 ms shows the
            // failure message if the start is still pending after 5 seconds.
            setBusy(level);
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(timeout);
                execScript($"BBusy.hasWaitLevel({level})", (r) =>
                {
                    if ((bool)r) {
                        execScript($"BBusy.idle({0xff})");
                        a(r);
                    }
                });
            });
        }

        private void refreshBackground()
        {
            // The image is scrolled to the top and given an onload that calls
            // vipClient.bgImageReady before its src is set, so the handler is in place when the
            // load finishes.
            string script = @"
                $('html').scrollTop(0);
                $('#vip-capt').attr('onload', 'vipClient.bgImageReady()');
                $('#vip-capt').attr('src', 'bkg://vipcap{0}t.png');
            ";
            execScript(String.Format(script, _snapCount++));
        }


        private void removeHeaderContent()
        {
            // Replaces the header-content element's content with a Ractive instance that has an
            // empty template.
            string script = @"
                new Ractive({el: 'header-content', template: ''});
            ";
            execScript(script);
        }

        /// <summary>
        /// Stores the session id in SidWeb and, when TxShellPrc is set, starts that process in the
        /// classic session.
        /// </summary>
        [VipCallAttribute("SessionEstablished")]
        public object vcSessionEstablished(Dictionary<string, object> map)
        {
            BWSession s = _ctrl.CurrentSession;
            SidWeb = Convert.ToInt32(map["Sid"]);
            if (TxShellPrc != null)
                s.postCmd("startProcess", new Object[] { TxShellPrc });
            return null;
        }


        /// <summary>
        /// Posts a nop command to the classic session; selectTool, vcProcessTerminated for splash
        /// processes and vcSwitchToWeb use it.
        /// </summary>
        [VipCallAttribute("FlushClassic")]
        public object vcFlushClassic(Dictionary<string, object> map)
        {
            _ctrl.CurrentSession.postCmd("nop");
            return null;
        }


        /// <summary>
        /// Only a boxed bool true counts as true; a string "true" yields false. The callback id is
        /// kept only for true, to be answered later by notifyFullScreen.
        /// </summary>
        [VipCallAttribute("RequestFullScreen")]
        public object vcRequestFullScreen(Dictionary<string, object> map)
        {
            bool state = map["State"].Equals(true);

            if (state && map.ContainsKey("Cbx"))
            {
                _fsCb = map["Cbx"];
            }

            requestFullScreen(state);
            return null;
        }


        /// <summary>
        /// A missing session or an empty Name does nothing. "Args" is read directly, so the key
        /// must exist even when its value is null. A numeric Timeout in seconds is multiplied by
        /// 1000, e.g. "30" gives 30000 ms; without a Timeout, busy level 2 is set unless FastStart
        /// is present.
        /// </summary>
        [VipCallAttribute("StartProcess")]
        public object vcStartProcess(Dictionary<string, object> map)
        {
            BWSession s = _ctrl.CurrentSession;
            if (s==null)
                return null;

            string oname = (map["Name"] as string);
            if (!String.IsNullOrEmpty(oname))
            {
                object args = map["Args"];
                if (map.ContainsKey("Timeout") && int.TryParse(map["Timeout"].ToString(), out int ival))
                {
                    setBusyTimeout(2, 1000 * ival, (r) =>
                    {
                        BWSysUtils.uiOp(_wb, () =>
                        {
                            MessageBox.Show(_wb, $"Der Classic-Prozess '{oname}' kann nicht gestartet werden. Bitte wenden Sie sich an den support", "Achtung",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        });
                    });
                }
                else if (!map.ContainsKey("FastStart"))
                    setBusy(2);

                removeHeaderContent();
                // An object[] of arguments gets the name placed in front, e.g. ["a", 1] becomes
                // [name, "a", 1]; any other Args value is dropped.
                if (args != null && args is Object[])
                {
                    Object[] otmp = (args as Object[]);
                    Object[] oparms = new Object[otmp.Length + 1];
                    oparms[0] = oname;
                    for (int i = 0; i < otmp.Length; i++)
                        oparms[i + 1] = otmp[i];
                    s.postCmd("startProcess", oparms);
                }
                else
                {
                    s.postCmd("startProcess", new Object[] { oname });
                }
            }
            return null;
        }


        /// <summary>
        /// Builds the entry from the map, stamps it, re-enables scrolling and clears the capture.
        /// With a session, the entry is registered with Context bfive. A tab is added only for a
        /// non-empty DisplayName and is closeable only when the session has more than one process.
        /// Without a session, the tab state is computed from this entry alone.
        /// </summary>
        [VipCallAttribute("ProcessCreated")]
        public object vcProcessCreated(Dictionary<string, object> map)
        {
            BWSession s = _ctrl.CurrentSession;
            BWPrcInfo pi = new BWPrcInfo(new Hashtable(map));
            pi.LastAccessTime = System.DateTime.Now;

            preventScrolling(false);
            ScreenCache.clear();

            if (s != null)
            {
                pi.Context = PrcType.bfive.ToString();
                _ctrl.registerProcess(s, pi);
            }

            string label = map["DisplayName"].ToString();
            if (!String.IsNullOrEmpty(label))
            {
                addProcessTab(PrcType.bfive, pi, s != null && s.Procs.Count > 1);

                if (s != null)
                   updateCurrent(s.Procs.ToArray());
                else
                {
                    _prcPor = new BWPrcInfo(new Hashtable(map));
                    updateCurrent(pi);
                }
            }
            return null;
        }


        /// <summary>
        /// Only existing entries are updated. A "Display" value renames the tab, and without
        /// "Current" nothing else changes. When the entry becomes current, all others lose
        /// IsCurrent.
        /// </summary>
        [VipCallAttribute("ProcessUpdated")]
        public object vcProcessUpdated(Dictionary<string, object> map)
        {
            BWSession s = _ctrl.CurrentSession;
            if (s == null)
                return null;

            BWPrcInfo pi1 = new BWPrcInfo(new Hashtable(map));

            BWPrcInfo pic = s.Procs.Find(p => p.ProcessHandle == pi1.ProcessHandle);
            if (pic == null)
                return null;

            if (map.ContainsKey("Display"))
            {
                string label = map["Display"].ToString();
                pic.DspName = label;
                updateProcessTabLabel(pic, label);
            }

            if (!map.ContainsKey("Current"))
                return null;

            pic.IsCurrent = pi1.IsCurrent;
            if (pic.IsCurrent)
                s.Procs.ForEach(p => { if (p!=pic) p.IsCurrent = false; });

            if (s != null)
                updateCurrent(s.Procs.ToArray());

            if (pi1.IsCurrent)
            {
                // The type is set directly from SubContext, defaulting to bfive, instead of
                // through updateType, so no panelCollapse runs here.
                _currentType = BWSysUtils.parseEnum<PrcType>(pic.SubContext, PrcType.bfive);
                if (_currentType   == PrcType.bfive)
                    preventScrolling(false);

                ScreenCache.clear();
            }

            return null;
        }


        /// <summary>
        /// The entry is cloned before it is unregistered, so tab removal and disposal work on a
        /// copy after the session entry is gone. An optional VisualizationHints value overrides the
        /// stored one. An unknown handle only requests leaving full screen.
        /// </summary>
        [VipCallAttribute("ProcessTerminated")]
        public object vcProcessTerminated(Dictionary<string, object> map)
        {
            BWSession s = _ctrl.CurrentSession;
            BWPrcInfo pi = clonedPrcInfo(Int32.Parse(map["Handle"].ToString()));
            if (pi != null)
            {
                if (map.ContainsKey("VisualizationHints"))
                {
                    pi.VisualizationHints = BWSysUtils.parseEnum<BWPrcInfo.VisualizationHint>(map["VisualizationHints"].ToString(), pi.VisualizationHints);
                }
                _ctrl.unregisterProcess(s, pi);
                removeProcessTab(pi);

                if (pi.VisualizationHints == BWPrcInfo.VisualizationHint.Splash)
                    vcFlushClassic(map);

                pi.dispose();
            }
            else
            {
                requestFullScreen(false);
            }

            return null;
        }


        /// <summary>
        /// "Display" and "Blank" must be present. The type is set directly, without updateType. A
        /// ClassicHandle selects that classic process and records it as pi's sub-process before the
        /// panel is expanded by leaving full screen.
        /// </summary>
        [VipCallAttribute("SwitchToClassic")]
        public object vcSwitchToClassic(Dictionary<string, object> map)
        {
            BWPrcInfo pi = lookupPrc(Int32.Parse(map["Handle"].ToString()));
            if (pi != null)
            {
                setIdle(3);
                if (Convert.ToBoolean(map["Blank"]))
                    blankViewportClassic();

                pi.LastAccessTime = System.DateTime.Now;

                _currentType = PrcType.classic;
                pi.SubContext = PrcType.classic.ToString();
                string label = map["Display"].ToString();
                if (!String.IsNullOrEmpty(label))
                    updateProcessTabLabel(pi, label);


                // save classic and master process entry as sub-process
                if (map.ContainsKey("ClassicHandle"))
                {
                    int ph = Int32.Parse(map["ClassicHandle"].ToString());
                    _ctrl.CurrentSession.selectProcess(ph);
                    updateSubProc(pi, ph, PrcType.classic);
                }


                setViewportClassic();
            }
            
            return null;
        }


        /// <summary>
        /// Mirrors vcSwitchToClassic: the classic session gets a nop, scrolling is re-enabled, the
        /// capture and header are cleared, and panel 2 is collapsed at the end.
        /// </summary>
        [VipCallAttribute("SwitchToWeb")]
        public object vcSwitchToWeb(Dictionary<string, object> map)
        {
            BWPrcInfo pi = lookupPrc(Int32.Parse(map["Handle"].ToString()));
            if (pi != null)
            {
                if (Convert.ToBoolean(map["Blank"]))
                    blankViewportWeb();
                vcFlushClassic(map);

                pi.LastAccessTime = System.DateTime.Now;
                
                _currentType = PrcType.bfive;
                pi.SubContext = PrcType.bfive.ToString();
                preventScrolling(false);
                ScreenCache.clear();
                removeHeaderContent();

                string label = map["Display"].ToString();
                if (!String.IsNullOrEmpty(label))
                    updateProcessTabLabel(pi, label);


                // The process's own handle is stored as its sub handle, so the tab shows no
                // separate classic sub-process.
                updateSubProc(pi, pi.ProcessHandle, PrcType.bfive);


                setViewportWeb();
            }

            return null;
        }


        /// <summary>
        /// A null Args becomes no arguments; otherwise it must be an object[]. Returns the new pid,
        /// or -1 when the start failed. CbPid is answered at once; CbExit is answered with the exit
        /// code when the program ends.
        /// </summary>
        [VipCallAttribute("ExecProgram")]
        public object vcExecProgram(Dictionary<string, object> map)
        {
            String[] args = map["Args"] == null ? new String[0] : Array.ConvertAll<object,String>((object[])map["Args"], Convert.ToString);
            Process prc = doExecProgram(map["Name"].ToString(), args);
            if (prc != null)
            {
                if (map.ContainsKey("CbExit"))
                {
                    prc.EnableRaisingEvents = true;
                    prc.Exited += (o, r) =>
                    {
                        string scrpt = String.Format("emit({0}, {1})", jsQuote(Convert.ToString(map["CbExit"])), prc.ExitCode);
                        sessionCall(scrpt);
                    };
                }

                if (map.ContainsKey("CbPid"))
                {
                    string scrpt = String.Format("emit({0}, {1})", jsQuote(Convert.ToString(map["CbPid"])), prc.Id);
                    sessionCall(scrpt);
                }
                return prc.Id;
            }
            return -1;
        }


        /// <summary>
        /// Any failure, such as a non-numeric pid or a process that is no longer running, is
        /// ignored and null is returned.
        /// </summary>
        [VipCallAttribute("KillProgram")]
        public object vcKillProgram(Dictionary<string, object> map)
        {
            try
            {
                int pid = Int32.Parse(map["Pid"].ToString());
                Process prc = Process.GetProcessById(pid);
                prc.Kill();
            }
            catch (Exception) {}
            return null;
        }


        /// <summary>
        /// An optional Pid wraps the command in a process container; without it the command has no
        /// target process. It is posted to the current session's command queue.
        /// </summary>
        [VipCallAttribute("ExecClassicCmd")]
        public object vcExecClassicCmd(Dictionary<string, object> map)
        {
            string cmd = map["Name"].ToString();
            String[] args = map["Args"] == null ? new String[0] : Array.ConvertAll<object, String>((object[])map["Args"], Convert.ToString);
            
            BWCmdEntry ce = BWCmdEntry.createCmd(
                map.ContainsKey("Pid") ? new BWHPrcContainer(Int32.Parse(map["Pid"].ToString())) : null,
                cmd, 0, args);
            
            BWSession s = _ctrl.CurrentSession;
            BWCmdQueue.post(s, ce);

            return null;
        }


        /// <summary>
        /// True only when the program map has an entry for the name and that entry's working
        /// directory exists on disk.
        /// </summary>
        [VipCallAttribute("IsProgInstalled")]
        public bool vcIsProgInstalled(Dictionary<string, object> map)
        {
            string cmd = map["Name"].ToString();

            ProcessStartInfo psi = new ProcessStartInfo();
            if (BWRemoteFileProcessor.applyProgMap(cmd, psi))
            {
                string dir = psi.WorkingDirectory;
                if (!String.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports the ping result from hasNetworkConnection to the page.
        /// </summary>
        [VipCallAttribute("CheckConnect")]
        public bool vcCheckConnect(Dictionary<string, object> map)
        {
            return hasNetworkConnection();
        }


        /********************/
        /* MENU CALLBACKS   */
        /********************/
        [VipCallAttribute("CloseSessions")]
        public object vcCloseSessions(Dictionary<string, object> map)
        {
            // Closes everything, including the page logout.
            performExit(true);
            return null;
        }

        [VipCallAttribute("SwitchSession")]
        public object vcSwitchSession(Dictionary<string, object> map)
        {
            // A Mode that is not a string becomes null before it is passed on.
            string mode = map["Mode"] as string;
            performSwitch(mode);
            return null;
        }

        /***************/
        /* EVENT STUFF */
        /***************/

        [VipCallAttribute("ConnectionLost")]
        public object vsConnectionLost(Dictionary<string, object> map)
        {
            return null;
        }


        [VipCallAttribute("SessionDied")]
        public object vsSessionDied(Dictionary<string, object> map)
        {
            return null;
        }


        [VipCallAttribute("BlankViewport")]
        public object vsBlankViewport(Dictionary<string, object> map)
        {
            // A missing or unparsable Type defaults to clearing the classic viewport.
            PrcType t = BWSysUtils.parseEnum<PrcType>(map["Type"] as string, PrcType.classic);
            switch (t)
            {
                case PrcType.classic:
                    blankViewportClassic();
                    break;
                case PrcType.bfive:
                    blankViewportWeb();
                    break;
            }
            return null;
        }


        [VipCallAttribute("Print")]
        public object vsPrint(Dictionary<string, object> map)
        {
            // Prints the browser page, as print does.
            print();
            return null;
        }

        /// <summary>
        /// The map defaults to null so selectTool can call this directly. The classic session is
        /// displaced only when the classic viewport is active.
        /// </summary>
        [VipCallAttribute("GoHome")]
        public object vsGoHome(Dictionary<string, object> map = null)
        {
            hybridCall("home()");
            sessionToBack(_currentType);
            return null;
        }

        /// <summary>
        /// A "Val" entry is parsed as an int and shown as process progress; without it nothing
        /// changes.
        /// </summary>
        [VipCallAttribute("SetProgress")]
        public object vsSetProgress(Dictionary<string, object> map = null)
        {
            if (map.ContainsKey("Val"))
            {
                _ctrl.UIController.setProcProgress(int.Parse(map["Val"].ToString()));
            }
            return null;
        }


        /// <summary>
        /// The URL is quoted as a JavaScript string and window.open is evaluated on the UI thread
        /// with no timeout; a map without "src" does nothing.
        /// </summary>
        [VipCallAttribute("OpenWindow")]
        public object vsOpenWindow(Dictionary<string, object> map)
        {
            if (map.ContainsKey("src"))
            {
                BWSysUtils.uiOp(_ctrl.View, () =>
                {
                    _wb.EvaluateScriptAsync(String.Format("window.open({0})", jsQuote(Convert.ToString(map["src"]))), timeout:null);
                });
            }
            return null;
        }

    }
}
