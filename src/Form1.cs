/*
 * The main application window. It builds the UI controller and the proxy session, restores the
 * saved window layout, and then reacts to session and process events that arrive through
 * triggerEvent. Each process is mirrored in up to three places: the navigator list in the left
 * panel, the "procs" menu and the tab strip. The window also keeps the status strip up to date,
 * draws the logo (optionally animated, optionally over DWM glass) and carries the syscmd_ command
 * handlers. Because deferredDlgInit calls the login page without a null check, createLoginPage
 * must have created a page before it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BWSmartClientCore;
using System.Collections;
using System.Drawing.Imaging;

namespace JalnoVio
{
    internal partial class Form1 : MainForm, BWControllerUIIfc, IMessageFilter, BWDlgTagProvider
    {
        /// <summary>
        /// Almost every method goes through this controller. The constructor also publishes it in
        /// BWController._globalDict under "MainController".
        /// </summary>
        internal BWController _uiCtrl = null;
        /// <summary>
        /// Navigator created in initDlgControls and placed in the left tool strip panel;
        /// sessionDied and loggedOut clear it.
        /// </summary>
        private BWProcViewIfc _procNav = null;
        /// <summary>
        /// Logo currently shown. It is compared by reference to skip repeated work, is shared by
        /// the main and tab strip logo paths, and is locked while it is drawn.
        /// </summary>
        private Image _logo = null;
        /// <summary>
        /// Fallback used whenever setLogo is handed null; taken from BWLAF.getSysLogo.
        /// </summary>
        private Image _defaultLogo = null;
        /// <summary>
        /// Recomputed whenever _logo changes. repaintLogo uses it to decide whether an animated
        /// frame needs the background repainted underneath.
        /// </summary>
        private bool _isTransparentLogo = false;
        /// <summary>
        /// Set by createLoginPage, loggedOut and the deflogin hot key. loginPageDisposed resets it
        /// to null when the page's pane is disposed.
        /// </summary>
        private BWLoginPageIfc _loginPage = null;
        /// <summary>
        /// Passed to every BWDlgInit call that builds the system menu, toolbar and tab strip.
        /// </summary>
        private BWProxySession _proxySession = null;
        /// <summary>
        /// Non-null only when BWSubsys.UseZorderModality was true at construction; getDlgTag
        /// returns it unchanged.
        /// </summary>
        private BWDialogTag _dlgTag = null;

        /// <summary>
        /// -1 until showConnectionInfo stores the session id, which also appears in the session
        /// label's tooltip.
        /// </summary>
        public long sid = -1;

        /// <summary>
        /// Exists only while the main logo is an image that BWImageAnimator.canAnimate accepts;
        /// setMainLogo stops and replaces it whenever the logo changes.
        /// </summary>
        private BWImageAnimator _imgAnim = null;
        /// <summary>
        /// Last window state seen by Form1_SizeChanged, so the container is resized on state
        /// changes such as maximize and not on every size step.
        /// </summary>
        private FormWindowState _lastWndState = FormWindowState.Normal;

        /// <summary>
        /// Read once at construction. Glass painting, frame extension and caption hit-testing all
        /// depend on this snapshot, while repaintLogo checks Win32.IsGlassEnabled live.
        /// </summary>
        private bool _useDwm = Win32.IsGlassEnabled;

        public BWLoginPageIfc LoginPage { get { return _loginPage; } }

        /// <summary>
        /// The order of steps matters: controls exist only after InitializeComponent, the proxy
        /// session needs the controller, and the dialog controls are styled before the saved bounds
        /// are applied.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            BWFntSubst.activate();

            BWUser.init(this);

            // Without z-order modality, _dlgTag stays null and getDlgTag returns null.
            if (BWSubsys.UseZorderModality)
                _dlgTag = new BWDialogTag(this);
            // createController is virtual, so a derived form can return its own controller type;
            // the content pane is attached as its view only afterwards.
            _uiCtrl = createController(pContent);
            _uiCtrl.View = pContent;
            // The constructor runs on the UI thread, so the SynchronizationContext captured here
            // belongs to that thread; other code can fetch it by this key.
            BWController._globalDict.Add("UITheadContext", SynchronizationContext.Current);
            BWController._globalDict.Add("MainController", _uiCtrl);

            _proxySession = new BWProxySession(_uiCtrl);

            initDlgControls();

            KeyPreview = true;

            // When the look-and-feel dialog version is newer than the stored view version, the
            // stored bounds and state are replaced by the defaults and saved. For example, stored
            // 1.0 against dialog 1.1 resets the layout, while equal versions keep it.
            Version dlgVersion = BWLAF.getDlgVersion();
            Version oldVersion = BWXmlAppSettings.Default.getViewVersion();
            if (dlgVersion > oldVersion)
            {
                BWXmlAppSettings.Default.setViewVersion(dlgVersion);
                BWXmlAppSettings.Default.setViewBounds(BWLAF.getDefaultDlgBounds());
                BWXmlAppSettings.Default.setViewState(BWLAF.getDefaultDlgState());
                BWXmlAppSettings.Default.save();
            }

            // Manual start position makes Windows honour the Bounds set next. The application
            // setting MainDlgBounds is passed as the default when no stored bounds exist.
            StartPosition = FormStartPosition.Manual;
            Bounds = BWSysUtils.screenAdjust(BWXmlAppSettings.Default.getViewBounds(Properties.Settings.Default.MainDlgBounds));
            WindowState = BWXmlAppSettings.Default.getViewState(FormWindowState.Normal);

            // With "dynresize" off (it defaults to on), the container is undocked and resized only
            // when a drag ends or the window state changes, not continuously during a resize.
            if (!BWLAF.Default.getValue<bool>(true, "dialog", "dynresize"))
            {
                raftingContainer.Dock = DockStyle.None;
                ResizeEnd += new EventHandler(Form1_ResizeEnd);
                SizeChanged += new EventHandler(Form1_SizeChanged);
                raftingContainer.Bounds = this.ClientRectangle;
            }

            // "procinfo" off hides the left panel that holds the process navigator.
            if (!BWLAF.Default.getValue<bool>(true, "dialog", "procinfo"))
            {
                raftingContainer.LeftToolStripPanelVisible = false;
            }

            // Registering the form as a message filter lets PreFilterMessage see keyboard messages
            // for every window pumped by this application thread, not only the form's own.
            Application.AddMessageFilter(this);

            // Registers the deflogin hot key, which PreFilterMessage reaches through
            // BWHotKeyHook.process.
            addSpecialActions();
        }

        /// <summary>
        /// The controller that runs this window; FormHybrid puts the hybrid controller in its place.
        /// </summary>
        protected virtual BWController createController(BWContentPane view)
        {
            return new BWController(this);
        }

        public BWDialogTag getDlgTag()
        {
            return _dlgTag;
        }

        /// <summary>
        /// Returning true swallows the message. The current session's filter is asked first, then
        /// the registered hot keys, and F5 is handled last.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (_uiCtrl.CurrentSession != null && _uiCtrl.CurrentSession.filterMessage(m))
                return true;
            switch (m.Msg)
            {
                case Win32.WM_KEYDOWN:
                    {
                        // Combines the virtual-key code with the modifiers held right now. For
                        // example, F3 pressed with Ctrl and Shift becomes F3|Control|Shift, which
                        // matches the default deflogin key.
                        Keys key = (Keys)(int)m.WParam | Control.ModifierKeys;
                        Control c = Control.FromHandle(m.HWnd);
                        // FromChildHandle finds the control that contains a native child window
                        // when the handle is not itself a WinForms control.
                        if (c == null)
                            c = Control.FromChildHandle(m.HWnd);
                        if (!BWHotKeyHook.process(this, c, key))
                        {
                            // F5 is swallowed only when a session exists: it posts HTML_RELOAD to
                            // that session. Without a session, F5 passes through unchanged.
                            if (key == Keys.F5)
                            {
                                if (_uiCtrl.CurrentSession != null)
                                {
                                    _uiCtrl.CurrentSession.postCmd("HTML_RELOAD");
                                    return true;
                                }
                            }
                            return false;
                        }
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Does nothing while a login page exists. The Disposed hook clears the field, so a later
        /// call after the pane is gone builds a fresh page.
        /// </summary>
        override public void createLoginPage(bool autoLogin)
        {
            if (_loginPage == null)
            {
                _loginPage = BWLoginPageFactory.createPage(_uiCtrl, autoLogin);
                Control c = _loginPage.createPane();
                c.Disposed += new EventHandler(loginPageDisposed);
                c.Dock = DockStyle.Fill;
                pContent.Controls.Add(c);
            }
        }

        /// <summary>
        /// A key configured for the "deflogin" global action replaces the Ctrl+Shift+F3 default.
        /// </summary>
        private void addSpecialActions()
        {
            Keys key;
            if (!BWHotKeyHook.handlesGlobalAction("deflogin", out key))
                key = Keys.F3 | Keys.Shift | Keys.Control;
            // Acts only while a login page is present, and swaps it for the default page. The old
            // page is disposed before the field is reassigned, so if disposal fires the old pane's
            // Disposed handler, that clears the field before the new page is stored rather than
            // after.
            BWHotKeyHook.addEntry(new BWHotKeyEntry(key, "deflogin", delegate(Control root, Control c)
            {
                if (_loginPage != null)
                {
                    _loginPage.dispose();
                    _loginPage = BWLoginPageFactory.createDefaultPage(_uiCtrl);
                    Control c1 = _loginPage.createPane();
                    c1.Disposed += new EventHandler(loginPageDisposed);
                    c1.Dock = DockStyle.Fill;
                    _loginPage.postInit();
                    _loginPage.setNavStrip(toolStrip1);
                    pContent.Controls.Clear();
                    pContent.Controls.Add(c1);
                    return true;
                }
                return false;
            }));
        }

        /// <summary>
        /// Hooked to the Disposed event of every login pane created in this class.
        /// </summary>
        private void loginPageDisposed(object sender, EventArgs e)
        {
            _loginPage = null;
        }

        /// <summary>
        /// Wired only when dynamic resize is off; see the constructor.
        /// </summary>
        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            if (_lastWndState != WindowState)
            {
                _lastWndState = WindowState;
                raftingContainer.Bounds = this.ClientRectangle;
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            raftingContainer.Dock = DockStyle.None;
            ResizeEnd += new EventHandler(Form1_ResizeEnd);
            raftingContainer.Bounds = this.ClientRectangle;
        }

        /// <summary>
        /// Wired only when dynamic resize is off: the undocked container is fitted to the client
        /// area once the user finishes resizing.
        /// </summary>
        private void Form1_ResizeEnd(object sender, EventArgs e)
        {
            raftingContainer.Bounds = this.ClientRectangle;
        }

        /// <summary>
        /// The flag passed to BWDlgInit here is false, while loggedOut and session_OnSessionDied
        /// pass true.
        /// </summary>
        override public void deferredDlgInit()
        {
            BWDlgInit.initSysMenu(menuStrip1, false, _proxySession);
            BWDlgInit.initSysToolbar(toolStrip1, false, _proxySession);
            // Builds the name of the scale menu item to check. A USER_SCALE_FACTOR of 1.25 gives
            // "miScale125".
            string mid = string.Format("miScale{0}", (int)(BWSubsys.USER_SCALE_FACTOR * 100));
            BWMenu.travertItems(menuStrip1.Items, delegate(ToolStripMenuItem ti)
            {
                if (ti.Name.Equals(mid))
                    ti.Checked = true;
            });
            // Needs a login page to exist, which createLoginPage provides.
            _loginPage.postInit();
            _loginPage.setNavStrip(toolStrip1);
        }

        /// <summary>
        /// One BWConfigRenderer, configured from "dialog/toolstrip", is shared by the toolbar, the
        /// menu strip and the status strip.
        /// </summary>
        public void initDlgControls()
        {
            BWConfigFrag lafConf = new BWConfigFrag(BWLAF.Default, "dialog", "toolstrip");
            ToolStripRenderer tsr = new BWConfigRenderer(lafConf);

            // The designer paints the top panel black. Without glass, it is switched to the system
            // control colour.
            if (!_useDwm)
                raftingContainer.TopToolStripPanel.BackColor = SystemColors.Control;
            toolStrip1.Tag = lafConf;
            toolStrip1.Font = BWFontFactory.get(Control.DefaultFont);
            toolStrip1.Renderer = tsr;

            menuStrip1.Font = BWFontFactory.get(Control.DefaultFont);
            menuStrip1.Renderer = tsr;

            statusStrip1.Font = BWFontFactory.get(Control.DefaultFont);
            statusStrip1.Renderer = tsr;

            // The designer places menuStrip1 in no container. Only the else branch puts it on
            // screen, so when the tab strip is enabled the menu strip is never shown.
            if (BWLAF.Default.getValue<bool>(false, "dialog", "tabstrip", "visible"))
            {
                initTabStrip();
            }
            else
            {
                raftingContainer.TopToolStripPanel.Controls.Add(menuStrip1);
                toolStrip1.Renderer = tsr;
            }

            _procNav = new BWProcListView();
            _procNav.addNavGroup("Prozesse", true);

            _defaultLogo = BWLAF.getSysLogo();
            setLogo(_defaultLogo);

            Text = BWLAF.getDefaultTitle();
            Icon = BWLAF.getIcon(Icon);

            // Picking an entry in the navigator selects that process through the controller.
            Control c = _procNav.init(delegate(BWPrcInfo pi)
            {
                pi.select(_uiCtrl);
            });

            ToolStripPanel tsp = raftingContainer.LeftToolStripPanel;
            tsp.Controls.Add(c);

            // setConnected(null) changes the indicators only when a session exists. At startup
            // there is none, so the offline image and text are set explicitly on the next lines.
            setConnected(null);
            siComBusy.Image = BWResourceManager.getResource<Image>("DisConnect", null);
            siComState.Text = BWLAF.getFieldText("offline", "Offline");

            BWKeyHook.processAccels(this);
        }

        /// <summary>
        /// The glass band is exactly as tall as the tab strip and is zero without one. This method
        /// uses the preferred height because the real height may not be laid out yet.
        /// </summary>
        private int getPreferredGlassHeight()
        {
            return (_tabStrip != null) ? _tabStrip.PreferredSize.Height : 0;
        }

        private int getGlassHeight()
        {
            return (_tabStrip != null) ? _tabStrip.Height : 0;
        }

        private BWExtTabStrip _tabStrip = null;
        private ToolStripStatusLabel siCmdBusy;
        /// <summary>
        /// Runs only once. The tab strip goes into the top panel, and its select, close and undock
        /// requests are routed to the Tabs_ handlers below.
        /// </summary>
        private void initTabStrip()
        {
            if (_tabStrip == null)
            {
                _tabStrip = new BWExtTabStrip();
                _tabStrip.AutoSize = false;
                _tabStrip.Location = new Point(0, 0);
                _tabStrip.Name = "_tabStrip";
                _tabStrip.TabIndex = 0;
                _tabStrip.Font = BWFontFactory.get(Control.DefaultFont);
                _tabStrip.setConfigFrag(new BWConfigFrag(BWLAF.Default, "dialog", "tabstrip"));
                BWDlgInit.initSysTabStrip(_tabStrip, false, _proxySession);
                _tabStrip.Tabs.OnSelectRequest += new BWExtTabDelegate(Tabs_OnSelectRequest);
                _tabStrip.Tabs.OnCloseRequest += new BWExtTabDelegate(Tabs_OnCloseRequest);
                _tabStrip.Tabs.OnUndockRequest += new BWExtTabDelegate(Tabs_OnUndockRequest);

                raftingContainer.TopToolStripPanel.Controls.Add(_tabStrip);
                // The tab strip's height defines the glass band, so every size change must extend
                // the frame again.
                _tabStrip.SizeChanged += new EventHandler(_tabStrip_SizeChanged);

                useGlassMode();
            }
        }

        /// <summary>
        /// The "fakedwm" setting skips the real DWM call while the glass colour is still painted.
        /// </summary>
        private void _tabStrip_SizeChanged(object sender, EventArgs e)
        {
            if (_useDwm)
            {
                Win32.DwmMargins margins = new Win32.DwmMargins();

                margins.Top = getGlassHeight();

                if (!BWSubsys.Default.getValue<bool>(false, "fakedwm"))
                    Win32.DwmExtendFrameIntoClientArea(this.Handle, ref margins);
            }
        }

        /// <summary>
        /// Adds the painter that fills the glass band and extends the frame by the tab strip's
        /// preferred height.
        /// </summary>
        private void useGlassMode()
        {
            if (_useDwm)
            {
                Paint += new PaintEventHandler(Form1_GlassPainter);

                Win32.DwmMargins margins = new Win32.DwmMargins();

                margins.Top = getPreferredGlassHeight();

                if (!BWSubsys.Default.getValue<bool>(false, "fakedwm"))
                    Win32.DwmExtendFrameIntoClientArea(this.Handle, ref margins);
            }
        }

        /// <summary>
        /// Fills the glass band across the full client width with Win32.GlassColor.
        /// </summary>
        private void Form1_GlassPainter(object sender, PaintEventArgs e)
        {
            Rectangle regDwm = new Rectangle(0, 0, ClientSize.Width, getGlassHeight());
            using (Brush glass = new SolidBrush(Win32.GlassColor))
            {
                e.Graphics.FillRectangle(glass, regDwm);
            }
        }

        /// <summary>
        /// WM_NCHITTEST packs signed 16-bit screen coordinates: x in the low word, y in the high
        /// word. Shifting left 16 and then arithmetically right 16 sign-extends x, so lParam
        /// 0x0064FFF6 gives x = -10 and y = 100, which keeps monitors left of the primary one
        /// working.
        /// </summary>
        private bool isOnGlass(int lParam)
        {
            int x = lParam << 16 >> 16;
            int y = lParam >> 16;
            Point clientLocation = PointToClient(new Point(x, y));
            return clientLocation.Y < getGlassHeight();
        }

        /// <summary>
        /// After default processing, any client-area hit that lands in the glass band and reaches
        /// the form is reported as caption, so the window can be dragged by that band.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (_useDwm && m.Msg == Win32.WM_NCHITTEST && (int)m.Result == Win32.HTCLIENT)
            {
                if (isOnGlass((int)m.LParam.ToInt64()))
                {
                    m.Result = (IntPtr)Win32.HTCAPTION;
                }
            }
        }

        /// <summary>
        /// Refused during automated client playback. Otherwise the first child of the process
        /// dialog is moved into a new top-level form owned by this window and sized like that
        /// child.
        /// </summary>
        private bool Tabs_OnUndockRequest(BWExtTab t)
        {
            if (BWSysUtils.isAutoClientPlay())
                return false;
            BWPrcInfo pi = t.CurrentProcess;
            if (pi != null)
            {
                Form f = new Form();
                Control c = pi.Dialog._ctrl.Controls[0];
                f.Size = c.Size;
                f.StartPosition = FormStartPosition.WindowsDefaultLocation;
                c.Dock = DockStyle.Fill;
                c.Parent.Controls.Remove(c);
                f.Controls.Add(c);
                f.Show(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the process to close and returns false in every case. The tab itself goes away
        /// through removeTabItem when processFinished arrives.
        /// </summary>
        private bool Tabs_OnCloseRequest(BWExtTab t)
        {
            if (BWSysUtils.isAutoClientPlay())
                return false;
            BWPrcInfo pi = t.CurrentProcess;
            if (pi != null)
            {
                pi.closeRequest(_uiCtrl);
            }
            return false;
        }

        /// <summary>
        /// Returns true even when the tab has no current process, in which case nothing is
        /// selected.
        /// </summary>
        private bool Tabs_OnSelectRequest(BWExtTab t)
        {
            if (BWSysUtils.isAutoClientPlay())
                return false;
            BWPrcInfo pi = t.CurrentProcess;
            if (pi != null)
            {
                pi.select(_uiCtrl);
            }
            return true;
        }

        /// <summary>
        /// Attaches handlers to static BWPortlet events. A created portlet gets an item under the
        /// "portlets" menu unless an item with its id already exists, and a destroyed portlet's
        /// item is disposed.
        /// </summary>
        private void registerPortletSpy()
        {
            BWPortlet.OnPortletCreated += delegate(BWPortlet src)
            {
                ToolStripItem[] items = menuStrip1.Items.Find(src.Id, true);
                if (items != null && items.Length > 0)
                {
                }
                else
                {
                    items = menuStrip1.Items.Find("portlets", true);
                    if (items != null && items.Length > 0)
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem(src.Id, null, delegate(Object o, EventArgs e)
                        {
                        });
                        item.Name = src.Id;
                        item.Tag = src;
                        ((ToolStripMenuItem)items[0]).DropDownItems.Add(item);
                    }
                }
            };
            BWPortlet.OnPortletDestroyed += delegate(BWPortlet src)
            {
                ToolStripItem[] items = menuStrip1.Items.Find(src.Id, true);
                if (items != null && items.Length > 0)
                {
                    items[0].Dispose();
                }
            };
        }

        /// <summary>
        /// A non-null uri marks the window online. The status text then shows recording, playback
        /// or plain online, and the sound plays only for plain online. The "clearonconnect" setting
        /// empties the toolbar.
        /// </summary>
        public void setConnected(string uri)
        {
            if (uri != null)
            {
                siComBusy.Image = BWResourceManager.getResource<Image>("ConnectActive", null);
                if (BWRobot.Default.IsRecording)
                    siComState.Text = BWLAF.getFieldText("recording", "Recording");
                else if (BWRobot.Default.IsPlaying)
                    siComState.Text = BWLAF.getFieldText("playback", "Playback");
                else
                {
                    siComState.Text = BWLAF.getFieldText("online", "Online");
                    BWMedia.playSound("online");
                }
                showStatus("Logged in: " + uri);
                if (BWLAF.Default.getValue<bool>(false, "dialog", "toolstrip", "clearonconnect"))
                    toolStrip1.Items.Clear();
            }
            else
            {
                // On null, the offline state is shown only while a current session still exists.
                if (_uiCtrl.CurrentSession != null)
                {
                    siComBusy.Image = BWResourceManager.getResource<Image>("DisConnect", null);
                    siComState.Text = BWLAF.getFieldText("offline", "Offline");
                    BWMedia.playSound("offline");
                }
            }

            doUpdate();
        }

        public ToolStrip getToolStrip()
        {
            return toolStrip1;
        }

        /// <summary>
        /// Looks up the session owning the process by its global session id before adding the
        /// process to the navigator.
        /// </summary>
        private bool addProcItem(BWPrcInfo pi)
        {
            BWSession s = _uiCtrl.getSessionByGlobalID(pi.GSID);
            return _procNav.addProcItem(pi, s);
        }

        private void updateProcItem(BWPrcInfo pi)
        {
            // On a successful update, the tbCancel tooltip is set to name this process.
            if (_procNav.updateProcItem(pi, _uiCtrl.getSessionByGlobalID(pi.GSID)))
            {
                BWToolTip.setStripItemTip(toolStrip1.Items["tbCancel"], "Prozess [" + pi.DspName + "] abbrechen / beenden");
            }
        }

        private bool removeProcItem(BWPrcInfo pi)
        {
            return _procNav.removeProcItem(pi);
        }

        /// <summary>
        /// The count is the number of existing drop-down items plus delta, because callers adjust
        /// before adding or disposing an item. "Prozesse(2)" holding 2 items with delta +1 becomes
        /// "Prozesse(3)", and a plain "Prozesse" becomes "Prozesse(1)".
        /// </summary>
        private void updateProcCount(ToolStripItem ti, int delta)
        {
            int cnt = ((ToolStripMenuItem)ti).DropDownItems.Count + delta;
            int pos = ti.Text.LastIndexOf('(');
            if (pos > -1)
                ti.Text = string.Format("{0}({1})", ti.Text.Substring(0, pos), cnt);
            else
                ti.Text = string.Format("{0}({1})", ti.Text, cnt);
        }

        /// <summary>
        /// Only top-level processes (Level 0 or less) get a menu entry. The item is named by
        /// UniqueID so the update and remove methods can find it, and clicking it selects the
        /// process in whichever session is current at that moment.
        /// </summary>
        private bool addProcMenuItem(BWPrcInfo pi)
        {
            if (pi.Level > 0) // only toplevel
                return false;

            ToolStripItem[] items = menuStrip1.Items.Find("procs", true);
            if (items != null && items.Length > 0)
            {
                updateProcCount(items[0], +1);
                ToolStripMenuItem item = new ToolStripMenuItem(pi.DspName, null,
                    delegate(Object o, EventArgs e)
                    {
                        if (_uiCtrl.CurrentSession != null)
                            _uiCtrl.CurrentSession.selectProcess(pi.ProcessHandle);
                    });
                item.Name = pi.UniqueID;
                item.Tag = pi;
                BWToolTip.setStripItemTip(item, pi.Details);
                ((ToolStripMenuItem)items[0]).DropDownItems.Add(item);
                updateProcMenuItem(pi);
                BWToolTip.setStripItemTip(toolStrip1.Items["tbCancel"], "Prozess [" + pi.DspName + "] abbrechen / beenden");
                return true;
            }
            return false;
        }

        /// <summary>
        /// When this process is current, all siblings are unchecked before it is checked, so at
        /// most one process entry appears checked.
        /// </summary>
        private bool updateProcMenuItem(BWPrcInfo pi)
        {
            if (pi.Level > 0) // only toplevel
                return false;

            ToolStripItem[] items = BWMenu.findItems(menuStrip1.Items, pi.UniqueID);
            if (items != null && items.Length > 0)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)items[0];
                if (pi.IsCurrent)
                {
                    foreach (ToolStripMenuItem smi in item.Owner.Items)
                        smi.Checked = false;
                    item.Checked = pi.IsCurrent;
                }
                item.Text = pi.DspName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adjusts the parent's count by -1 before disposing, because the count is read from the
        /// items that still exist.
        /// </summary>
        private bool removeProcMenuItem(BWPrcInfo pi)
        {
            if (pi.Level > 0) // only toplevel
                return false;

            ToolStripItem[] items = BWMenu.findItems(menuStrip1.Items, pi.UniqueID);
            if (items != null && items.Length > 0)
            {
                ToolStripItem item = items[0];
                updateProcCount(item.OwnerItem, -1);
                item.Tag = null;
                item.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first tab that reports handling the process, or null. Callers make sure
        /// _tabStrip exists first.
        /// </summary>
        private BWExtTab lookupTab(BWPrcInfo pi)
        {
            return _tabStrip.Tabs.getTab(delegate(BWExtTab tt)
            {
                return tt.handlesProcess(pi);
            });
        }

        /// <summary>
        /// Acts only when a visible tab strip exists and the process is a tab item. A session image
        /// takes priority over the process image. An existing tab that handles the process gains
        /// another process reference, and removeTabItem counts these references down.
        /// </summary>
        private bool addTabItem(BWSession s, BWPrcInfo pi)
        {
            if (_tabStrip == null || !_tabStrip.Visible)
                return false;

            if (pi.isTabItem())
            {
                Image img = (s.SessionImage != null) ? s.SessionImage : pi.getImage(s);
                bool cip = s.getResourceParam<bool>("cancelInactiveProcs", false);
                BWExtTab tab = lookupTab(pi);
                if (tab == null)
                {
                    tab = new BWExtTab(pi.DspName, img, cip);
                    tab.addProcessRef(pi);
                    _tabStrip.Tabs.add(tab);
                }
                else
                {
                    tab.addProcessRef(pi);
                    tab.updateLabel(pi.DspName);
                    tab.updateImage(img);
                }
                if (pi.IsCurrent)
                {
                    _tabStrip.Tabs.scrollIntoView(tab, false);
                    tab.select(false);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hidden processes and processes without a tab are skipped. The tooltip shows the server
        /// name (resource bw_srvnm, or the uri alias), the process name, the current step ("N/V"
        /// when empty) and the start time.
        /// </summary>
        private bool updateTabItem(BWSession s, BWPrcInfo pi)
        {
            if (_tabStrip == null || !_tabStrip.Visible)
                return false;

            if (pi.isHidden())
                return false;

            BWExtTab tab = lookupTab(pi);
            if (tab == null)
                return false;

            tab.updateProcess(pi);
            tab.updateLabel(pi.DspName);
            Image img = (s.SessionImage != null) ? s.SessionImage : pi.getImage(s);
            tab.updateImage(img);
            tab.updateToolTip(string.Format("{0} - {1}\nAktueller Schritt: {2}\nGestartet: {3}", 
                s.getResourceParam<string>("bw_srvnm", BWLogin.lookupAlias(s.Uri)), pi.PrcName, 
                string.IsNullOrEmpty(pi.CurrentStep) ? "N/V" : pi.CurrentStep, pi.StartTime));
            if (pi.IsCurrent)
            {
                _tabStrip.Tabs.scrollIntoView(tab, false);
                tab.select(false);
            }
            return true;
        }

        /// <summary>
        /// The predicate matches only the tab found for this process. Thanks to the short-circuit
        /// &amp;&amp;, removeProcessRef runs only on that tab, and the tab is removed only when no
        /// references remain. When no tab was found, nothing is removed.
        /// </summary>
        private bool removeTabItem(BWSession s, BWPrcInfo pi)
        {
            if (_tabStrip == null || !_tabStrip.Visible)
                return false;

            BWExtTab tab = lookupTab(pi);
            _tabStrip.Tabs.remove(delegate(BWExtTab tt)
            {
                return tab == tt && tab.removeProcessRef(pi) == 0;
            });
            return true;
        }

        /// <summary>
        /// Runs removeTabItem for each process the session lists.
        /// </summary>
        private bool removeTabItems(BWSession s)
        {
            foreach (BWPrcInfo pi in s.Procs)
            {
                removeTabItem(s, pi);
            }
            return true;
        }

        /// <summary>
        /// Central dispatcher for controller events, with names compared case-insensitively. The
        /// process comes from the "Instance" argument or is built from the arguments and verified.
        /// Its session is looked up by GSID and may be null.
        /// </summary>
        public void triggerEvent(string name, Hashtable args)
        {
            BWPrcInfo pi = (args.ContainsKey("Instance") ? (args["Instance"] as BWPrcInfo)
                : BWClientProcess.verify(new BWPrcInfo(args)));
            BWSession s = _uiCtrl.getSessionByGlobalID(pi.GSID);

            // On session start, the session's image is stored, the named handlers are subscribed,
            // and CONNECTED menu and toolbar items are enabled.
            if (BWSysUtils.equalsIgnoreCase(name, "sessionStarted"))
            {
                if (s != null)
                {
                    s.SessionImage = pi.getImage(s);
                    s.OnComBusy += new ComBusyDelegate(session_OnComBusy);
                    s.OnSessionDied += new SessionDiedDelegate(session_OnSessionDied);
                    s.OnComError += new ComErrorDelegate(s_OnComError);
                    BWMenu.enableItems(menuStrip1.Items, BWToolStripElement.Context.CONNECTED, true);
                    BWToolStripElement.enableItems(toolStrip1.Items, BWToolStripElement.Context.CONNECTED, true);

                    // Command-busy changes swap the siCmdBusy image through uiOp and mark as busy
                    // the tabs whose current process UniqueID equals bhandle. Failures are logged,
                    // not thrown.
                    s.OnCmdBusy += delegate(bool state, object bhandle)
                    {
                        try
                        {
                            if (state)
                            {
                                BWSysUtils.uiOp(this, delegate
                                {
                                    siCmdBusy.Image = BWResourceManager.getResource<Image>("pp_on", null);
                                }, 1000);
                            }
                            else
                            {
                                BWSysUtils.uiOp(this, delegate
                                {
                                    siCmdBusy.Image = BWResourceManager.getResource<Image>("pp_off", null);
                                }, 1000);
                            }
                            if (_tabStrip != null && _tabStrip.Visible)
                                _tabStrip.Tabs.setBusy(state, TabBusyLevel.CURRENT_PROC, delegate(BWExtTab t)
                                {
                                    return bhandle.Equals(t.CurrentProcess.UniqueID);
                                });
                        }
                        catch (Exception x)
                        {
                            BWLog.error("", x);
                        }
                    };
                    // A process becoming busy also starts the logo animation. The tab busy flag is
                    // applied to whichever tab is selected.
                    s.OnPrcBusy += delegate(BWPrcInfo pri, bool state, TabBusyLevel level)
                    {
						if (pri == null)
							// Wahrscheinlich ein neuer Proc, hat hier nichts verloren.
							return;

                        if (state)
                            animateLogo();
                        try
                        {
                            if (_tabStrip != null && _tabStrip.Visible)
                                _tabStrip.Tabs.setBusy(state, level, delegate(BWExtTab t)
                                {
                                    return t.IsSelected;
                                });
                        }
                        catch (Exception x)
                        {
                            BWLog.error("", x);
                        }
                    };
                }
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "sessionFinished"))
            {
                // Only the handlers subscribed by name are removed here, followed by disabling the
                // DISCONNECTED-context items and cleaning up the session.
                if (s != null)
                {
                    s.OnComBusy -= new ComBusyDelegate(session_OnComBusy);
                    s.OnComError -= new ComErrorDelegate(s_OnComError);
                    s.OnSessionDied -= new SessionDiedDelegate(session_OnSessionDied);
                    BWMenu.enableItems(menuStrip1.Items, BWToolStripElement.Context.DISCONNECTED, false);
                    BWToolStripElement.enableItems(toolStrip1.Items, BWToolStripElement.Context.DISCONNECTED, false);
                    _uiCtrl.cleanUpSession(s, false);
                }

                // The reason comes from args["Reason"]. When that is absent or unparsable, the
                // fallback is the session's requested logout state, or RELOGIN when the session is
                // gone. Every branch finishes the work only after the last session has ended.
                switch (BWSysUtils.parseEnum<BWSession.LogoutState>((string)args["Reason"],
                    (s != null) ? s.RequestLogout : BWSession.LogoutState.RELOGIN))
                {
                    case BWSession.LogoutState.SHUTDOWN:
                        if (_uiCtrl.CountSessions == 0)
                        {
                            if (args["State"] != null)
                            {
                                // A "State" argument such as "3" becomes process exit code 3
                                // before the controller shuts down.
                                Environment.ExitCode = int.Parse(args["State"].ToString());
                            }
                            _uiCtrl.shutdown();
                        }
                        break;
                    case BWSession.LogoutState.RELOGIN:
                        if (_uiCtrl.CountSessions == 0)
                            loggedOut();
                        break;
                    // Logs out to the login page and then logs in again automatically;
                    // updateUserData triggers this with restart set.
                    case BWSession.LogoutState.RESTART:
                        if (_uiCtrl.CountSessions == 0)
                        {
                            loggedOut();
                            BWLogin.autoLogin(_uiCtrl);
                        }
                        break;
                    case BWSession.LogoutState.SESSION_DIED:
                        string msg = args.Contains("Details") ? args["Details"].ToString() : null;
                        // Default title and text, which BWError may replace by key. A "Details"
                        // argument, when present, replaces the text shown.
                        string[] lr1 = { "Verbindungsfehler", "Die Sitzung wurde aus unbekannten Gründen vom Server unterbrochen." };
                        BWError.getErrorTitleAndText("SESSION_DIED", ref lr1);
                        MessageBox.Show(this, (msg != null) ? msg : lr1[1], lr1[0],
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        if (_uiCtrl.CountSessions == 0)
                            loggedOut();
                        break;
                    case BWSession.LogoutState.RECYCLED:
                        string msg1 = args.Contains("Details") ? args["Details"].ToString() : null;
                        string[] lr2 = { "Verbindungsabbruch", "Die Sitzung wurde aufgrund von Inaktivität vom Server beendet." };
                        BWError.getErrorTitleAndText("SESSION_RECYCLED", ref lr2);
                        MessageBox.Show(this, (msg1 != null) ? msg1 : lr2[1], lr2[0],
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        if (_uiCtrl.CountSessions == 0)
                            loggedOut();
                        break;
                }
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "processCreated"))
            {
                // A new process is added to the navigator, the menu and the tabs before it is
                // registered with the controller.
                addProcItem(pi);
                addProcMenuItem(pi);
                addTabItem(s, pi);
                _uiCtrl.registerProcess(s, pi);
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "processStarted"))
            {
                // updateProcess returning false means the controller did not know the process yet,
                // so it is treated exactly like processCreated.
                if (!_uiCtrl.updateProcess(s, pi))
                {
                    addProcItem(pi);
                    addProcMenuItem(pi);
                    addTabItem(s, pi);
                    _uiCtrl.registerProcess(s, pi);
                }
                else
                {
                    updateProcItem(pi);
                    updateProcMenuItem(pi);
                    updateTabItem(s, pi);
                }
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "processUpdated"))
            {
                // The three views are refreshed before the controller's own record is updated.
                updateProcItem(pi);
                updateProcMenuItem(pi);
                updateTabItem(s, pi);
                _uiCtrl.updateProcess(s, pi);
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "processFinished"))
            {
                // The process is removed from all three views and then unregistered.
                removeProcItem(pi);
                removeProcMenuItem(pi);
                removeTabItem(s, pi);
                _uiCtrl.unregisterProcess(s, pi);
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "requestData"))
            {
                // Resumes the process on its session; ignored when the session is unknown.
                if (s != null)
                {
                    s.continueProcess(pi.ProcessHandle);
                }
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "error"))
            {
                // Shown only when a non-empty key is given. The title and message arguments are
                // defaults that BWError may replace by key, using the url argument.
                string key = args["key"] as string;
                if (!string.IsNullOrEmpty(key))
                {
                    string[] lr = { args["title"] as string, args["msg"] as string };
                    BWError.getErrorTitleAndText(key, ref lr, args["url"]);
                    BWSysUtils.uiOp(this, delegate()
                    {
                        MessageBox.Show(this, lr[1], lr[0],
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }, 1000);
                }
            }
            else if (BWSysUtils.equalsIgnoreCase(name, "commandChanged"))
            {
                // handled via bwsp proxy
            }
        }

        /// <summary>
        /// Without a pending logout, the user is asked whether to end the session, and Yes
        /// propagates the session's death. With a logout already requested, the error ends the
        /// session directly, and the last session ending shuts the application down.
        /// </summary>
        private void s_OnComError(BWSession s, BWError.Code err, Exception x)
        {
            if (s == null)
                return;

            if (s.RequestLogout == BWSession.LogoutState.NO)
            {
                string[] lr = { string.Format("Verbindungsfehler {0}:", err), err.ToString() };
                BWError.getErrorTitleAndText(err.ToString(), ref lr);
                BWSysUtils.uiOp(this, delegate()
                {
                    DialogResult dlgRes = MessageBox.Show(this, lr[1] + "\nSoll die Session beendet werden?", lr[0],
                        MessageBoxButtons.YesNo);
                    if (dlgRes == DialogResult.Yes)
                    {
                        s.propagateDeath();
                    }
                }, 1000);
            }
            else
            {
                _uiCtrl.cleanUpSession(s, false);
                if (_uiCtrl.CountSessions == 0)
                    _uiCtrl.shutdown();
            }
        }

        /// <summary>
        /// Rebuilds the menu and toolbar with the same flag that loggedOut uses.
        /// </summary>
        private void session_OnSessionDied()
        {
            BWSysUtils.uiOp(this, delegate()
            {
                BWDlgInit.initSysMenu(menuStrip1, true, _proxySession);
                BWDlgInit.initSysToolbar(toolStrip1, true, _proxySession);
            }, 1000);
        }

        /// <summary>
        /// Swaps between the busy and idle connection images through uiOp.
        /// </summary>
        void session_OnComBusy(bool busy)
        {
            BWSysUtils.uiOp(this, busy ? new MethodInvoker(setComBusy) : new MethodInvoker(setComIdle), 1000);
        }

        private void setComBusy()
        {
            siComBusy.Image = BWResourceManager.getResource<Image>("ConnectActiveBusy", null);
        }

        private void setComIdle()
        {
            siComBusy.Image = BWResourceManager.getResource<Image>("ConnectActive", null);
        }

        /// <summary>
        /// Starts only when an animator exists and is not already running. The per-frame callback
        /// paints frame 0 and any frame while the current session reports communication activity,
        /// and returns false otherwise. Painting uses a Graphics created on the top panel, and any
        /// exception is ignored.
        /// </summary>
        private void animateLogo()
        {
            if (_imgAnim != null && !_imgAnim.Animating)
            {
                ToolStripPanel tsp = raftingContainer.TopToolStripPanel;
                _imgAnim.start(delegate(Image ic, int currentFrame, object tag)
                {
                    bool busy = false;
                    BWSession s = _uiCtrl.CurrentSession;
                    if (s != null)
                    {
                        busy = s.IsComActive;
                    }
                    if (busy || currentFrame == 0)
                    {
                        BWSysUtils.uiOp(tsp, delegate()
                        {
                            try
                            {
                                using (Graphics g = tsp.CreateGraphics())
                                {
                                    repaintLogo(g, true);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }, 1000);
                        return true;
                    }
                    else
                        return false;
                });
            }
        }

        #region implement BWControllerUIIfc
        /// <summary>
        /// With no session, the login pane is disabled during the operation. The marquee bar is
        /// created once, at status strip index 2, and only when "busybar" is on. Its name lets
        /// setIdle find it again.
        /// </summary>
        public void setBusy(string text)
        {
            if (_uiCtrl.CurrentSession == null)
            {
                _loginPage.enablePane(false);
            }
            ToolStripProgressBar pb = (ToolStripProgressBar)statusStrip1.Items["BusyBar"];
            if (BWLAF.Default.getValue<bool>(true, "dialog", "busybar") && (pb == null))
            {
                pb = new ToolStripProgressBar();
                pb.Name = "BusyBar";
                pb.Style = ProgressBarStyle.Marquee;
                pb.Size = new Size(50, 18);
                pb.AutoSize = false;
                pb.Alignment = ToolStripItemAlignment.Right;
                statusStrip1.Items.Insert(2, pb);
            }

            siBusyState.Text = text;
            doUpdate();
            BWSysUtils.setWaitCursor(this, true);
            animateLogo();
        }

        /// <summary>
        /// Does nothing during robot playback, so the busy indicators stay. Disposing the bar
        /// removes it from the strip, so the next setBusy creates a fresh one.
        /// </summary>
        public void setIdle()
        {
            if (BWRobot.Default.IsPlaying)
                return;
            ToolStripProgressBar pb = (ToolStripProgressBar)statusStrip1.Items["BusyBar"];
            if (pb != null)
            {
                pb.Dispose();
            }
            siBusyState.Text = string.Empty;
            doUpdate();
            BWSysUtils.setWaitCursor(this, false);
        }

        public void setComBusy(bool busy)
        {
        }

        /// <summary>
        /// Black text marks a normal status, while setProcError uses red for the same label.
        /// </summary>
        public void setProcStatus(string text)
        {
            siProcStatus.ForeColor = Color.Black;
            siProcStatus.Text = text;
            doUpdate();
        }

        /// <summary>
        /// perc must lie between 0 and 100, because the bar's Value setter rejects anything outside
        /// that range. At 100 the bar is disposed, so the next progress report creates a new one.
        /// </summary>
        public void setProcProgress(int perc)
        {
            ToolStripProgressBar pb = (ToolStripProgressBar)statusStrip1.Items["ProgBar"];
            if (pb == null)
            {
                pb = new ToolStripProgressBar();
                pb.Alignment = ToolStripItemAlignment.Right;
                pb.Name = "ProgBar";
                pb.Minimum = 0;
                pb.Maximum = 100;
                pb.Width = 300;
                pb.Style = ProgressBarStyle.Continuous;
                statusStrip1.Items.Add(pb);
            }
            pb.Value = perc;
            if (perc >= 100)
            {
                pb.Dispose();
            }
            doUpdate();
        }

        public void setProcError(string text)
        {
            siProcStatus.ForeColor = Color.Red;
            siProcStatus.Text = text;
            doUpdate();
        }

        public bool needsButtonRenderPatch()
        {
            return false;
        }

        /// <summary>
        /// Stores the credentials and the auto-login flag in the user configuration. With restart
        /// set, a RESTART logout is requested, and triggerEvent turns it into logout plus
        /// auto-login once no session remains.
        /// </summary>
        public void updateUserData(string user, string passwd, bool auto, bool restart)
        {
            BWUser.Config.setValue(user, "user");
            BWUser.Config.setValue(passwd, "password");
            BWUser.Config.setValue(auto, "autologin");
            BWUser.Config.save();
            if (restart)
            {
                _uiCtrl.requestLogout(BWSession.LogoutState.RESTART, null);
            }
        }

        /// <summary>
        /// An https uri adds the lock image to the session label. Clicking the label posts
        /// showServerInfo. AcceptButton is cleared, so Enter no longer activates a default button.
        /// </summary>
        public void showConnectionInfo(string uri, long sid)
        {
            this.sid = sid;
            if (!string.IsNullOrEmpty(uri) && uri.StartsWith("https://"))
            {
                siSessionInfo.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
                siSessionInfo.ImageAlign = ContentAlignment.MiddleLeft;
                siSessionInfo.Image = Properties.Resources.Locked;
            }
            else
            {
                siSessionInfo.DisplayStyle = ToolStripItemDisplayStyle.Text;
            }
            siSessionInfo.Text = BWLogin.lookupAlias(uri) + " (Impressum)";
            BWToolTip.setStripItemTip(siSessionInfo, "Session: " + sid);
            doUpdate();
            AcceptButton = null;
        }

        /// <summary>
        /// Drops the current session's entries from the navigator. When the current session is not
        /// the main one, its tabs are removed and the main session is selected with process -1.
        /// </summary>
        public void sessionDied()
        {
            BWSysUtils.uiOp(this, delegate()
            {
                if (_uiCtrl.CurrentSession != null)
                {
                    _procNav.removeProcItems(_uiCtrl.CurrentSession.SessionID);
                }
                if (_uiCtrl.CurrentSession != _uiCtrl.MainSession)
                {
                    removeTabItems(_uiCtrl.CurrentSession);
                    _uiCtrl.selectSession(_uiCtrl.MainSession);
                    _uiCtrl.MainSession.selectProcess(-1);
                }
            }, 1000);
        }

        /// <summary>
        /// Ignored without a login page. An invalid password with Caps Lock on looks up the key
        /// INVALID_PASSWD_CAPSLOCK instead, so a Caps-Lock-specific text can be shown. The defaults
        /// name the error code.
        /// </summary>
        public void handleLoginError(BWError.Code err)
        {
            if (_loginPage == null)
                return;
            _loginPage.enablePane(true);
            string key = err.ToString();
            string[] defMsg = { string.Format("Fehler bei der Anmeldung: ({0})", err), err.ToString() };
            switch (err)
            {
                case BWError.Code.INVALID_PASSWD:
                    if ((Control.IsKeyLocked(Keys.CapsLock)))
                        key += "_CAPSLOCK";
                    break;
            }
            BWError.getErrorTitleAndText(key, ref defMsg);
            _loginPage.setError(defMsg[0], defMsg[1]);
        }

        /// <summary>
        /// Shows the error in red and enables the login pane again for another attempt.
        /// </summary>
        public void showConnectionError(string error)
        {
            siProcStatus.ForeColor = Color.Red;
            siProcStatus.Text = error;
            doUpdate();
            _loginPage.enablePane(true);
        }

        /// <summary>
        /// Covers the form with a browser showing the "screensave" page, or does nothing when no
        /// page is configured. DocumentCompleted can fire more than once, so the Tag acts as a
        /// run-once guard.
        /// </summary>
        public void setInactive()
        {
            BWSysUtils.uiOp(this, delegate()
            {
                WebBrowser authWb = new WebBrowser();
                string screenpath = string.Empty, screensrc = string.Empty;
                BWLoginPageFactory.verifyPage(ref screenpath, ref screensrc, string.Empty, "screensave", "html", "src");
                if (string.IsNullOrEmpty(screenpath))
                {
                    authWb.Dispose();
                    return;
                }
                authWb.Navigate(screenpath);
                authWb.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(delegate(object o, WebBrowserDocumentCompletedEventArgs e)
                {
                    if (authWb.Tag != null)
                        return;
                    authWb.Tag = o;
                    try
                    {
                        // Fills in the user name. The login click reads the password and
                        // reactivates the session; success disposes the overlay, and failure shows
                        // an error text in the page. Clearing BubbleEvent and ReturnValue stops
                        // the element's default action. A page without these ids makes the code
                        // throw, and that exception is ignored.
                        authWb.Document.All["id_user"].SetAttribute("value", _uiCtrl.CurrentSession.User);
                        authWb.Document.All["id_do_login"].Click += new HtmlElementEventHandler(delegate(object o1, HtmlElementEventArgs e1)
                        {
                            if (_uiCtrl.CurrentSession != null)
                            {
                                string passwd = authWb.Document.All["id_passwd"].GetAttribute("value");
                                if (_uiCtrl.CurrentSession.reactivate(passwd))
                                {
                                    authWb.Dispose();
                                }
                                else
                                {
                                    authWb.Document.All["id_error_text"].InnerHtml = "Falsches Passwort, bitte &uuml;berpr&uuml;fen...";
                                }
                                e1.BubbleEvent = false;
                                e1.ReturnValue = false;
                            }
                        });
                    }
                    catch (Exception)
                    {
                    }
                });
                authWb.Dock = DockStyle.Fill;
                this.Controls.Add(authWb);
                authWb.BringToFront();
            }, 1000);
        }
        #endregion

        public void showStatus(string s)
        {
            siProcStatus.ForeColor = Color.Black;
            siProcStatus.Text = s;
            doUpdate();
        }

        public void showError(string s)
        {
            siProcStatus.ForeColor = Color.Red;
            siProcStatus.Text = s;
            doUpdate();
        }

        /// <summary>
        /// Update repaints any invalidated area at once, so status changes appear even while the UI
        /// thread stays busy.
        /// </summary>
        private void doUpdate()
        {
            BWSysUtils.uiOp(this, Update, 1000);
        }

        #region implement BWToolbarIfc
        /// <summary>
        /// Enable state maps to LockLevel.STATIC and check state to DYNAMIC, for the toolbar here
        /// and for the menu further down.
        /// </summary>
        public void setToolbarItemsEnabled(bool state, params String[] ids)
        {
            BWToolStripElement.processKeys(toolStrip1, BWToolStripElement.LockLevel.STATIC, state, ids);
        }

        public void setToolbarItemsChecked(bool state, params String[] ids)
        {
            BWToolStripElement.processKeys(toolStrip1, BWToolStripElement.LockLevel.DYNAMIC, state, ids);
        }

        /// <summary>
        /// Sets the property on every item matching each id, nested items included, and passes the
        /// item's Tag along.
        /// </summary>
        public void setToolbarItemsProperty(String name, String value, params String[] ids)
        {
            foreach (String id in ids)
            {
                ToolStripItem[] itms = toolStrip1.Items.Find(id, true);
                foreach (ToolStripItem itm in itms)
                    BWSysUtils.setProperty(name, value, itm, itm.Tag);
            }
        }

        /// <summary>
        /// An item whose name already exists is replaced at the same index, so the toolbar order
        /// stays the same.
        /// </summary>
        public void addToolbarItem(ToolStripItem ti)
        {
            if (!toolStrip1.Items.ContainsKey(ti.Name))
            {
                toolStrip1.Items.Add(ti);
            }
            else
            {
                int idx = toolStrip1.Items.IndexOfKey(ti.Name);
                toolStrip1.Items.RemoveAt(idx);
                toolStrip1.Items.Insert(idx, ti);
            }
        }

        public void removeToolbarItems(params String[] ids)
        {
            if (ids.Length > 0 && ids[0].Equals("@process"))
                BWToolStripElement.processItems(BWToolStripElement.LockLevel.PROCESS, true, toolStrip1.Items);
            else
                BWToolStripElement.processKeys(toolStrip1, BWToolStripElement.LockLevel.TRANSIENT, true, ids);
        }
        #endregion

        #region implement BWMenuIfc
        /// <summary>
        /// Attaches the session to the element before it creates its item in the collection that
        /// subKey selects.
        /// </summary>
        public void addMenuItem(BWMenuElement me, String subKey, BWSession s)
        {
            me.Session = s;
            me.createItem(BWMenuItem.findCollection(menuStrip1, subKey), null);
        }

        public void removeMenuItems(params String[] ids)
        {
            if (ids.Length > 0 && ids[0].Equals("@process"))
                BWToolStripElement.processItems(BWToolStripElement.LockLevel.PROCESS, true, menuStrip1.Items);
            else
                BWToolStripElement.processKeys(menuStrip1, BWToolStripElement.LockLevel.TRANSIENT, true, ids);
        }

        public void setMenuItemsEnabled(bool state, params String[] ids)
        {
            BWToolStripElement.processKeys(menuStrip1, BWToolStripElement.LockLevel.STATIC, state, ids);
        }

        public void setMenuItemsChecked(bool state, params String[] ids)
        {
            BWToolStripElement.processKeys(menuStrip1, BWToolStripElement.LockLevel.DYNAMIC, state, ids);
        }
        #endregion

		#region implement BWControllerUIIfc
        /// <summary>
        /// Joins the default title and the given title, for example "App - Orders". A null or empty
        /// title restores the default alone.
        /// </summary>
        public void setTitle(String title)
        {
            string defTitle = BWLAF.getDefaultTitle();
            if (!string.IsNullOrEmpty(title))
                Text = string.Format("{0} - {1}", defTitle, title);
            else
                Text = defTitle;
        }
		
		/// <summary>
		/// Adds the height of the first control in each non-empty row of the top panel.
		/// </summary>
		private int getTopStripHeight()
        {
            int h = 0;
            foreach (ToolStripPanelRow tspr in raftingContainer.TopToolStripPanel.Rows)
            {
                if (tspr.Controls.Length > 0)
                    h += tspr.Controls[0].Height;
            }
            return h;
        }

        /// <summary>
        /// "tablogo" defaults to off and "logo" to on, and both can run. They share _logo, so the
        /// first to run sets the value the second compares against.
        /// </summary>
        public void setLogo(Image logo)
        {
            if (BWLAF.Default.getValue<bool>(false, "dialog", "tablogo", "visible"))
                setTabstripLogo(logo);
            if (BWLAF.Default.getValue<bool>(true, "dialog", "logo", "visible"))
                setMainLogo(logo);
        }

        /// <summary>
        /// The first non-null logo attaches the paint handler and reserves right padding of the
        /// logo width. Null falls back to the default logo, and the handler is removed only when no
        /// default exists. A changed logo replaces the animator, recomputes transparency and
        /// refreshes the panel.
        /// </summary>
        private void setMainLogo(Image logo)
        {
            if (logo == _logo)
                return;

            ToolStripPanel tsp = raftingContainer.TopToolStripPanel;
            if (logo != null)
            {
                if (_logo == null)
                {
                    tsp.Paint += new PaintEventHandler(TopToolStripPanel_PaintLogo);
                    tsp.Padding = new Padding(0, 0, BWLAF.getLogoWidth(getTopStripHeight()), 0);
                }
            }
            else
            {
                logo = _defaultLogo;
                if (logo == null && _logo != null)
                {
                    tsp.Paint -= new PaintEventHandler(TopToolStripPanel_PaintLogo);
                    tsp.Padding = new Padding(0, 0, 0, 0);
                }
            }

            if (logo != _logo)
            {
                if (_imgAnim != null)
                {
                    _imgAnim.stop(true);
                    _imgAnim = null;
                }
                if (logo != null && BWImageAnimator.canAnimate(logo))
                {
                    _imgAnim = new BWImageAnimator(logo);
                }
                _logo = logo;
                _isTransparentLogo = BWUIUtils.isTransparentImage(logo);
                tsp.Refresh();
            }
            _logo = logo;
        }

        /// <summary>
        /// Keeps a right-aligned label named "syslogo" at index 0 of the tab strip. A logo larger
        /// than the configured limits (defaults 30 high, 100 wide) is scaled with each side clamped
        /// separately, so 200x40 becomes 100x30.
        /// </summary>
        private void setTabstripLogo(Image logo)
        {
            string key = "syslogo";
            if (logo == _logo)
                return;
            if (logo == null)
                logo = _defaultLogo;
            if (_tabStrip != null)
            {
                ToolStripLabel slr;
                if (!_tabStrip.Items.ContainsKey(key))
                {
                    slr = new ToolStripLabel();
                    slr.Alignment = ToolStripItemAlignment.Right;
                    slr.Name = key;
                    slr.Margin = BWLAF.Default.getValue<Padding>(Padding.Empty, "dialog", "tablogo", "margin");
                    slr.ImageScaling = ToolStripItemImageScaling.None;
                    _tabStrip.Items.Insert(0, slr);
                }
                else
                    slr = _tabStrip.Items[key] as ToolStripLabel;
                int maxh = BWLAF.Default.getValue<int>(30, "dialog", "tablogo", "maxheight");
                int maxw = BWLAF.Default.getValue<int>(100, "dialog", "tablogo", "maxwidth");
                if ((logo != null && (logo.Height > maxh | logo.Width > maxw)))
                {
                    logo = BWRenderUtils.resizeBitmap(logo, Math.Min(logo.Width, maxw), Math.Min(logo.Height, maxh));
                }
                _tabStrip.SuspendLayout();
                slr.Image = logo;
                _tabStrip.ResumeLayout(false);
            }
            // Layout runs only when the logo size changes or a logo appears or disappears.
            bool resize = (_logo == null || logo == null) || _logo.Size != logo.Size;
            _logo = logo;
            _isTransparentLogo = BWUIUtils.isTransparentImage(logo);
            if (resize)
            {
                raftingContainer.TopToolStripPanel.PerformLayout();
                if (_tabStrip != null)
                    _tabStrip.PerformLayout();
            }
        }

        private void TopToolStripPanel_PaintLogo(object sender, PaintEventArgs e)
        {
            repaintLogo(e.Graphics, false);
        }

        /// <summary>
        /// The logo box sits at the right edge of the client area and is as tall as the top panel.
        /// A client width of 1272 with a logo width of 120 puts it at x 1152.
        /// </summary>
        private Rectangle getLogoBounds()
        {
            int logoW = BWLAF.getLogoWidth(raftingContainer.TopToolStripPanel.Height);
            return new Rectangle(ClientSize.Width - logoW, 0, logoW, raftingContainer.TopToolStripPanel.Height);
        }

        /// <summary>
        /// The background is refilled unless this is an animated repaint of an opaque logo. The
        /// image is centred: a 100x21 logo in a 120x25 box lands 10 right and 2 down. A border is
        /// drawn only without glass and only for a style other than Adjust.
        /// </summary>
        private void repaintLogo(Graphics g, bool animated)
        {
            lock (g)
            {
                Rectangle rc = getLogoBounds();
                g.SetClip(rc);
                if (!animated || _isTransparentLogo)
                {
                    using (Brush b = BWLAF.createLogoBrush(rc.Width, rc.Height, 90))
                    {
                        g.FillRectangle(b, g.ClipBounds);
                    }
                }
                if (_logo != null)
                {
                    lock (_logo)
                    {
                        try
                        {
                            Size lsz = _logo.Size;
                            g.DrawImageUnscaled(_logo, rc.X + (rc.Width - lsz.Width) / 2, rc.Y + (rc.Height - lsz.Height) / 2);
                        }
                        catch (Exception x)
                        {
                            BWLog.fatalError("Logo image", x);
                        }
                    }
                }
                if (!Win32.IsGlassEnabled)
                {
                    Border3DStyle bs = BWLAF.getLogoBorder();
                    if (bs != Border3DStyle.Adjust)
                        ControlPaint.DrawBorder3D(g, rc, bs);
                }
            }
        }

        /// <summary>
        /// With "fastlogout" on, clicking the connection label logs out back to the login page.
        /// </summary>
        private void onlineStatusStripPanel_Click(object sender, EventArgs e)
        {
            if (BWLAF.Default.getValue<bool>(false, "dialog", "fastlogout"))
            {
                _uiCtrl.requestLogout(BWSession.LogoutState.RELOGIN, null);
            }
        }

        /// <summary>
        /// Closes dialogs, cleans up the current session, clears tabs and the navigator, and
        /// installs a fresh login page without auto-login before resetting the menu and toolbar.
        /// </summary>
        public void loggedOut()
        {
            _uiCtrl.DlgContainer.closeDialogs();

            _uiCtrl.cleanUpCurrentSession();
            if (_tabStrip != null)
                _tabStrip.clear();
            _procNav.clear();

            _loginPage = BWLoginPageFactory.createPage(_uiCtrl, false);
            Control c = _loginPage.createPane();
            c.Disposed += new EventHandler(loginPageDisposed);
            c.Dock = DockStyle.Fill;
            pContent.Controls.Clear();
            pContent.Controls.Add(c);
            BWDlgInit.initSysMenu(menuStrip1, true, _proxySession);
            BWDlgInit.initSysToolbar(toolStrip1, true, _proxySession);
            _loginPage.postInit();
        }

        public override void login(String uri, String user, String passwd, String token, int lang)
        {
            login(uri, user, passwd, token, lang, false);
        }

        /// <summary>
        /// The client type comes from configuration (default "SmartClient"), and so does the
        /// timeout (default 60000).
        /// </summary>
        public void login(String uri, String user, String passwd, String token, int lang, bool sync)
        {
            String conn = BWConfig.Com.getValue("SmartClient", "xmlrpc", "client");
            int timeout = BWConfig.Com.getValue<int>(60000, "xmlrpc", "timeout");
            _uiCtrl.scLogin(uri, user, passwd, token, lang, timeout, sync, conn, string.Empty, string.Empty, string.Empty, null);
        }
        #endregion

        #region SYSCMD
        /// <summary>
        /// Tracks whether the client console is open, so syscmd_debug toggles it only when the
        /// requested state differs.
        /// </summary>
        private bool _isCCActive = false;
        
        /// <summary>
        /// Checks or unchecks the first item found under key at any depth; a null strip is ignored.
        /// </summary>
        private void updateCheckMenuItem(ToolStrip s, string key, bool b)
        {
            if (s != null)
            {
                ToolStripItem[] items = s.Items.Find(key, true);
                if (items != null && items.Length > 0)
                    ((ToolStripMenuItem)items[0]).Checked = b;
            }
        }

        /// <summary>
        /// strLang must be an integer, otherwise int.Parse throws. Logs in to the default server
        /// with empty user, password and token.
        /// </summary>
        public void syscmd_defLogin(string strLang)
        {
            int l = int.Parse(strLang);
            login(BWLogin.getDefaultServer(), string.Empty, string.Empty, string.Empty, l);
        }

        public void syscmd_launchBFivePrc(string prc)
        {
            _uiCtrl.CurrentSession.postCmd("browseURL;ShowBrowser", "www.google.de");
        }

        /// <summary>
        /// Requests a SHUTDOWN logout from every session without waiting for them, then shuts down
        /// at once.
        /// </summary>
        public void syscmd_fastExit()
        {
            _uiCtrl.Sessions.ForEach(delegate(BWSession s)
            {
                s.requestLogout(BWSession.LogoutState.SHUTDOWN);
            });
            _uiCtrl.shutdown();
        }

        /// <summary>
        /// Sessions are handled from last to first on a copy of the list, because a logout changes
        /// the live list. If the server stays busy, Cancel shuts down without logging out, and
        /// Retry runs the exit again.
        /// </summary>
        public void syscmd_exit()
        {
            // Without sessions there is nothing to log out, so shutdown is immediate.
            if (_uiCtrl.CountSessions == 0)
            {
                _uiCtrl.shutdown();
            }
            else
            {
                BWSession[] aSessions = _uiCtrl.Sessions.ToArray();
                for (int idx = aSessions.Length - 1; idx > -1; idx--)
                {
                    BWSession s = aSessions[idx];
                    // Each session is asked to become idle within 1000. The actual shutdown
                    // follows later, from the SHUTDOWN branch of triggerEvent once the last
                    // session has ended.
                    s.waitComBusy(1000, delegate(bool ready)
                    {
                        if (!ready)
                        {
                            if (MessageBox.Show(this, BWWarning.getWarningText("serverBusy"), BWWarning.getWarningTitle("serverBusy"),
                                MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                            {
                                _uiCtrl.shutdown();
                            }
                            else
                                syscmd_exit();
                        }
                        else
                        {
                            s.requestLogout(BWSession.LogoutState.SHUTDOWN);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The console form's closing handler clears the flag and unchecks "switchConsole", keeping
        /// the menu in step when the user closes the console.
        /// </summary>
        public void syscmd_debug(bool sdbg)
        {
            if (_isCCActive != sdbg)
            {
                object result = BWHotKeyHook.toggleTool("BWClientConsole");
                _isCCActive = sdbg;
                if (_isCCActive && result is Form && menuStrip1 != null && menuStrip1.Visible)
                {
                    Form f = result as Form;
                    f.FormClosing += delegate(Object o, FormClosingEventArgs e)
                    {
                        _isCCActive = false;
                        ToolStripItem[] items = BWMenu.findItems(menuStrip1.Items, "switchConsole");
                        if (items != null && items.Length > 0)
                            ((ToolStripMenuItem)items[0]).Checked = false;
                    };
                }
            }
        }

        public void syscmd_closeDebug()
        {
            syscmd_debug(false);
        }

        public void syscmd_clearCache()
        {
            BWBrowserUtils.clearCache();
        }

        /// <summary>
        /// The menu item is looked up in the tab strip. Without a tab strip or a matching item, the
        /// exception is ignored and the tool is not toggled. Closing the tool's form unchecks the
        /// item through BWTask.process.
        /// </summary>
        public void syscmd_toggleTool(string name, bool state, string mid)
        {
            ToolStripMenuItem smi = null;
            try
            {
                smi = _tabStrip.Items.Find(mid, true)[0] as ToolStripMenuItem;
                object result = BWHotKeyHook.toggleTool(name);
                if (result is Form)
                {
                    Form f = result as Form;
                    f.FormClosing += delegate(Object o, FormClosingEventArgs e)
                    {
                        BWTask.process(delegate()
                        {
                            return this;
                        },
                        delegate(Object o1)
                        {
                            smi.Checked = false;
                        }, this);
                    };
                }
            }
            catch (Exception)
            {
            }
        }

        public void syscmd_screenShot()
        {
            BWRenderUtils.screenShot(this);
        }

        public void syscmd_gc()
        {
            GC.Collect();
        }

        public void syscmd_helpClient()
        {
            if (!BWAboutClient.showCustomInfo(this))
                AboutBox.showAbout(this);
        }

        public void syscmd_showVersion()
        {
            new VersionForm().Show();
        }

        public void syscmd_helpBook(string file)
        {
            try
            {
                Process.Start(file);
            }
            catch (Exception x)
            {
                BWLog.error("Unknown book file: " + file, x);
            }
        }

        public void syscmd_post(string cmd)
        {
            postCmd(cmd);
        }

        /// <summary>
        /// show must be a boxed bool, otherwise the cast throws.
        /// </summary>
        public void syscmd_showProcs(object show)
        {
            bool s = (bool)show;
            raftingContainer.LeftToolStripPanelVisible = s;
        }

        public void syscmd_startProcess(string name)
        {
            if (_uiCtrl.CurrentSession != null)
                _uiCtrl.CurrentSession.startProcess(name);
        }

        public void syscmd_clearImageCache()
        {
            if (_uiCtrl.CurrentSession != null)
                _uiCtrl.CurrentSession.ImageCache.clear();
        }

        public void syscmd_saveDlgBounds()
        {
            BWXmlAppSettings.Default.storeView(this);
        }

        public void syscmd_portalHome()
        {
            try
            {
				_uiCtrl.MainSession.postCmd("F_POR");
            }
            catch (Exception)
            {
            }
        }

        public void syscmd_cancel()
        {
            try
            {
                _uiCtrl.CurrentSession.CurrentProc.cancel(_uiCtrl);
            }
            catch (Exception)
            {
            }
        }

        public void syscmd_back()
        {
            try
            {
                _uiCtrl.CurrentSession.CurrentProc.back(_uiCtrl);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the chosen miScale item and unchecks the other miScale items before applying the
        /// new factor.
        /// </summary>
        public void syscmd_setScale(string factor, string id)
        {
            BWMenu.travertItems(menuStrip1.Items, delegate(ToolStripMenuItem ti)
            {
                if (ti.Name.Equals(id))
                    ti.Checked = true;
                else if (ti.Name.StartsWith("miScale"))
                    ti.Checked = false;
            });
            BWUser.updateScale(factor);
        }

        /// <summary>
        /// All four values must be integer strings, otherwise int.Parse throws.
        /// </summary>
        public void syscmd_setFrameBounds(string x, string y, string width, string height)
        {
            this.SetBounds(int.Parse(x) , int.Parse(y), int.Parse(width), int.Parse(height));
        }

        /// <summary>
        /// Two failure messages are possible: the update service is not installed, or the update
        /// could not start. The second adds a login hint when no current session is connected.
        /// </summary>
        public void syscmd_startOnlineUpdate(string user, string passwd)
        {
            if (!BWUpdateServiceProxy.Default.IsServiceInstalled)
            {
                string[] lr2 = { "Online-Update nicht möglich", "Der Update-Dienst ist nicht installiert."};
                BWError.getErrorTitleAndText("NO_UPDATE_SERVICE", ref lr2);
                MessageBox.Show(this, lr2[1], lr2[0], MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!BWUpdateServiceProxy.Default.start(_uiCtrl.MainSession, this,
                BWLogin.getUpdateServer(), user, passwd))
            {
                string[] lr2 = { "Update-Modus nicht verfügbar",
                    "Dieser Update-Modus steht beim Smart-Client nicht zur Verfügung." +
                    (_uiCtrl.CurrentSession != null && _uiCtrl.CurrentSession.Connected ? "" :
                    " Online-Updates erhalten Sie ggf. nach Anmeldung am Server.")};
                BWError.getErrorTitleAndText("UPDATE_IMPOSSIBLE", ref lr2);
                MessageBox.Show(this, lr2[1], lr2[0], MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        #endregion

        /// <summary>
        /// Returns false and posts nothing when no session is current.
        /// </summary>
        private bool postCmd(string cmd)
        {
            if (_uiCtrl.CurrentSession != null)
            {
                _uiCtrl.postCmd(cmd);
                return true;
            }
            return false;
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            BringToFront();
        }

        /// <summary>
        /// On Windows shutdown or a task-manager close, the communication client is disposed and
        /// the close goes ahead. A user close is always cancelled and handed to the exit flow,
        /// which ends the application through shutdown. Other close reasons pass through unchanged.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            switch (e.CloseReason)
            {
                case CloseReason.WindowsShutDown:
                case CloseReason.TaskManagerClosing:
                    if (_uiCtrl.CurrentSession != null)
                        _uiCtrl.CurrentSession.disposeComClient();
                    break;

                case CloseReason.UserClosing:

                    if (BWLAF.Default.getValue<bool>(false, "dialog", "fastexit"))
                    {
                        e.Cancel = true;
                        syscmd_fastExit();
                    }
                    else
                    {
                        e.Cancel = true;
                        syscmd_exit();
                    }

                    break;
            }
        }

        private void siSessionInfo_Click(object sender, EventArgs e)
        {
            postCmd("showServerInfo");
        }

        internal override BWController getController()
        {
            return _uiCtrl;
        }
    }
}
