// Replacement of the BWSmartClientCore client library (not available here): controls, menus, toolbar and hot keys.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BWSmartClientCore
{
    public class BWContentPane : Panel
    {
        public BWController Controller { get; set; }
        public BWControllerUIIfc UIController { get; set; }
    }

    public class BWTransparentRaftingContainer : ToolStripContainer
    {
    }

    public class BWMenuStripCtrl : MenuStrip
    {
    }

    public class BWToolStripCtrl : ToolStrip
    {
    }

    public class BWStatusStripCtrl : StatusStrip
    {
    }

    /// <summary>
    /// Paints tool strips with the background and text colors of a configuration fragment.
    /// </summary>
    public class BWConfigRenderer : ToolStripProfessionalRenderer
    {
        BWConfigFrag _frag;

        public BWConfigRenderer(BWConfigFrag frag)
        {
            _frag = frag;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (Brush b = new SolidBrush(_frag.getColor(SystemColors.Control, "background", "color")))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = _frag.getColor(e.TextColor, "foreground", "color");
            base.OnRenderItemText(e);
        }
    }

    public static class BWFontFactory
    {
        /// <summary>
        /// The font scaled to the user's layout scale.
        /// </summary>
        public static Font get(Font def)
        {
            return new Font(def.FontFamily, def.Size * BWSubsys.LayoutScale, def.Style);
        }
    }

    public static class BWFntSubst
    {
        /// <summary>
        /// Mono substitutes the fonts that the designer names and this machine lacks, so nothing
        /// is left to map here.
        /// </summary>
        public static void activate()
        {
        }
    }

    public class BWToolTip
    {
        string _title, _text;

        public BWToolTip(string title, string text)
        {
            _title = title;
            _text = text;
        }

        public static bool supportsTarget(object target)
        {
            return target is Control;
        }

        public void applyTo(object target)
        {
            new ToolTip { ToolTipTitle = _title }.SetToolTip((Control)target, _text);
        }

        public static void setStripItemTip(ToolStripItem item, string tip)
        {
            if (item != null) item.ToolTipText = tip;
        }
    }

    /// <summary>
    /// A "name(arg, ...)" call, e.g. syscmd:setScale(1.25,miScale125): true and false become
    /// bool, every other argument stays a string.
    /// </summary>
    public class BWMethod
    {
        public string Name { get; private set; }
        public object[] ArgsArray { get; private set; }
        public object[] Context { get; private set; }

        public static BWMethod parse(string cmd, object[] context)
        {
            string s = cmd.Substring(cmd.IndexOf(':') + 1).Trim();
            int p = s.IndexOf('(');
            BWMethod m = new BWMethod { Context = context, Name = (p < 0 ? s : s.Substring(0, p)).Trim() };
            string args = p < 0 ? string.Empty : s.Substring(p + 1, s.LastIndexOf(')') - p - 1).Trim();
            m.ArgsArray = args.Length == 0 ? new object[0] : args.Split(',').Select(a =>
            {
                string v = a.Trim().Trim('\'', '"');
                bool b;
                return bool.TryParse(v, out b) ? (object)b : v;
            }).ToArray();
            return m;
        }
    }

    /// <summary>
    /// A menu or toolbar entry of Menu.xml. Its command is either syscmd:name(args), which
    /// calls syscmd_name on the main window, or a command for the session.
    /// </summary>
    public class BWMenuElement
    {
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("text")] public string Text;
        [XmlAttribute("cmd")] public string Cmd;
        [XmlAttribute("tooltip")] public string ToolTip;
        [XmlAttribute("image")] public string Image;
        [XmlAttribute("shortcut")] public string Shortcut;
        [XmlAttribute("checked")] public bool Checked;
        [XmlAttribute("context")] public BWToolStripElement.Context Context;
        [XmlAttribute("lock")] public BWToolStripElement.LockLevel Lock;

        [XmlIgnore] public BWSession Session;

        /// <summary>
        /// Hears each command run, e.g. the recorder of the BWAutoClient tool.
        /// </summary>
        public static event Action<string> OnExecute;

        /// <summary>
        /// Runs the command: syscmd calls go to the main window by reflection, others to the
        /// session.
        /// </summary>
        public void execute()
        {
            if (string.IsNullOrEmpty(Cmd)) return;
            if (OnExecute != null) OnExecute(Cmd);
            if (Cmd.StartsWith("syscmd:", StringComparison.OrdinalIgnoreCase))
            {
                BWMethod m = BWMethod.parse(Cmd, new object[] { this });
                BWController c = BWController._globalDict["MainController"] as BWController;
                MethodInfo mi = c.UIController.GetType().GetMethod("syscmd_" + m.Name);
                if (mi != null)
                    mi.Invoke(c.UIController, m.ArgsArray);
                else
                    BWLog.error("Unknown system command " + Cmd, null);
            }
            else if (Session != null)
                Session.postCmd(Cmd);
        }

        protected void setup(ToolStripItem ti)
        {
            ti.Name = Name;
            ti.Text = Text;
            ti.ToolTipText = ToolTip;
            ti.Tag = this;
            ti.Enabled = Context != BWToolStripElement.Context.CONNECTED;
            if (!string.IsNullOrEmpty(Image)) ti.Image = BWResourceManager.getResource<Image>(Image, null);
        }

        public virtual ToolStripItem createItem(ToolStripItemCollection coll, ToolStripItem before)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem();
            setup(mi);
            mi.Checked = Checked;
            if (!string.IsNullOrEmpty(Shortcut)) mi.ShortcutKeys = XMLUtils.convert(Shortcut, Keys.None);
            mi.Click += (o, e) => execute();
            if (before != null && coll.Contains(before)) coll.Insert(coll.IndexOf(before), mi); else coll.Add(mi);
            return mi;
        }
    }

    public class BWMenuItem : BWMenuElement
    {
        [XmlElement("item")] public List<BWMenuItem> Items = new List<BWMenuItem>();
        [XmlAttribute("separator")] public bool Separator;

        public override ToolStripItem createItem(ToolStripItemCollection coll, ToolStripItem before)
        {
            if (Separator)
            {
                ToolStripSeparator sep = new ToolStripSeparator();
                coll.Add(sep);
                return sep;
            }
            ToolStripMenuItem mi = (ToolStripMenuItem)base.createItem(coll, before);
            foreach (BWMenuItem sub in Items)
            {
                sub.Session = Session;
                sub.createItem(mi.DropDownItems, null);
            }
            return mi;
        }

        /// <summary>
        /// The items of the entry named key, or the strip's own items for an empty key.
        /// </summary>
        public static ToolStripItemCollection findCollection(ToolStrip strip, string key)
        {
            if (string.IsNullOrEmpty(key)) return strip.Items;
            ToolStripMenuItem mi = BWMenu.findItems(strip.Items, key).OfType<ToolStripMenuItem>().FirstOrDefault();
            return mi != null ? mi.DropDownItems : strip.Items;
        }
    }

    [XmlRoot("menu")]
    public class BWMenu
    {
        [XmlElement("item")] public List<BWMenuItem> Items = new List<BWMenuItem>();
        [XmlIgnore] public BWSession Session;

        public void createElements(ToolStrip strip)
        {
            foreach (BWMenuItem mi in Items)
            {
                mi.Session = Session;
                mi.createItem(strip.Items, null);
            }
        }

        /// <summary>
        /// The entries named key at any depth (Mono's Items.Find does not search drop-downs).
        /// </summary>
        public static ToolStripItem[] findItems(ToolStripItemCollection items, string key)
        {
            return items.Cast<ToolStripItem>().SelectMany(ti => (BWSysUtils.equalsIgnoreCase(ti.Name, key) ? new[] { ti } : new ToolStripItem[0])
                .Concat(ti is ToolStripDropDownItem ? findItems(((ToolStripDropDownItem)ti).DropDownItems, key) : new ToolStripItem[0])).ToArray();
        }

        public static void travertItems(ToolStripItemCollection items, Action<ToolStripMenuItem> a)
        {
            foreach (ToolStripMenuItem mi in items.OfType<ToolStripMenuItem>().ToList())
            {
                a(mi);
                travertItems(mi.DropDownItems, a);
            }
        }

        public static void enableItems(ToolStripItemCollection items, BWToolStripElement.Context ctx, bool recursive)
        {
            BWToolStripElement.enableItems(items, ctx, recursive);
        }
    }

    /// <summary>
    /// A toolbar button of Menu.xml.
    /// </summary>
    public class BWToolStripElement : BWMenuElement
    {
        /// <summary>
        /// When an entry can be used: always, only with a session, or only without one.
        /// </summary>
        public enum Context { ALWAYS, CONNECTED, DISCONNECTED }

        public enum LockLevel { STATIC, DYNAMIC, TRANSIENT, PROCESS }

        [XmlAttribute("separator")] public bool Separator;

        public ToolStripItem createButton(ToolStrip strip)
        {
            if (Separator) { ToolStripSeparator sep = new ToolStripSeparator(); strip.Items.Add(sep); return sep; }
            ToolStripButton b = new ToolStripButton { CheckOnClick = false };
            setup(b);
            b.Checked = Checked;
            b.DisplayStyle = b.Image != null ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Text;
            b.Click += (o, e) => execute();
            strip.Items.Add(b);
            return b;
        }

        /// <summary>
        /// Sets the entries for the connection state ctx: those bound to it are enabled, those
        /// bound to the other state disabled.
        /// </summary>
        public static void enableItems(ToolStripItemCollection items, Context ctx, bool recursive)
        {
            foreach (ToolStripItem ti in items)
            {
                BWMenuElement e = ti.Tag as BWMenuElement;
                if (e != null && e.Context != Context.ALWAYS) ti.Enabled = e.Context == ctx;
                if (recursive && ti is ToolStripMenuItem) enableItems(((ToolStripMenuItem)ti).DropDownItems, ctx, recursive);
            }
        }

        /// <summary>
        /// STATIC enables, DYNAMIC checks, TRANSIENT removes the named entries.
        /// </summary>
        public static void processKeys(ToolStrip strip, LockLevel lvl, bool state, params string[] ids)
        {
            foreach (string id in ids)
                foreach (ToolStripItem ti in BWMenu.findItems(strip.Items, id))
                {
                    switch (lvl)
                    {
                        case LockLevel.STATIC: ti.Enabled = state; break;
                        case LockLevel.DYNAMIC:
                            if (ti is ToolStripButton) ((ToolStripButton)ti).Checked = state;
                            if (ti is ToolStripMenuItem) ((ToolStripMenuItem)ti).Checked = state;
                            break;
                        default: if (state) ti.Dispose(); break;
                    }
                }
        }

        /// <summary>
        /// With state, removes every entry of lock level lvl.
        /// </summary>
        public static void processItems(LockLevel lvl, bool state, ToolStripItemCollection items)
        {
            foreach (ToolStripItem ti in items.Cast<ToolStripItem>().ToList())
            {
                BWMenuElement e = ti.Tag as BWMenuElement;
                if (state && e != null && e.Lock == lvl) ti.Dispose();
                else if (ti is ToolStripMenuItem) processItems(lvl, state, ((ToolStripMenuItem)ti).DropDownItems);
            }
        }
    }

    /// <summary>
    /// The entries of a tool strip: buttons, and menu items (e.g. the tools of the tab strip).
    /// </summary>
    [XmlRoot("tbcontainer")]
    public class TBContainer
    {
        [XmlElement("button", typeof(BWToolStripElement)), XmlElement("item", typeof(BWMenuItem))]
        public List<BWMenuElement> Items = new List<BWMenuElement>();

        public void applyTo(ToolStrip strip, BWSession s)
        {
            foreach (BWMenuElement e in Items)
            {
                e.Session = s;
                if (e is BWToolStripElement) ((BWToolStripElement)e).createButton(strip);
                else e.createItem(strip.Items, null);
            }
        }
    }

    public delegate bool BWExtTabDelegate(BWExtTab t);

    /// <summary>
    /// A tab of the tab strip: a button that selects its process, with a menu to close or
    /// undock it.
    /// </summary>
    public class BWExtTab
    {
        List<BWPrcInfo> _procs = new List<BWPrcInfo>();
        internal BWExtTabs _owner;
        internal ToolStripSplitButton Button { get; private set; }
        public bool CancelInactive { get; private set; }
        public bool IsSelected { get; private set; }
        public bool IsBusy { get; internal set; }

        public BWPrcInfo CurrentProcess { get { return _procs.Find(p => p.IsCurrent) ?? _procs.LastOrDefault(); } }

        public BWExtTab(string label, Image img, bool cancelInactive)
        {
            CancelInactive = cancelInactive;
            Button = new ToolStripSplitButton(label, img);
            Button.ButtonClick += (o, e) => select(true);
            Button.DropDownItems.Add("Schließen", null, (o, e) => { if (_owner != null) _owner.request(BWExtTabs.CLOSE, this); });
            Button.DropDownItems.Add("Abdocken", null, (o, e) => { if (_owner != null) _owner.request(BWExtTabs.UNDOCK, this); });
        }

        /// <summary>
        /// Holds the process; a newer report of a held process updates the held one, which keeps
        /// its dialog.
        /// </summary>
        public void addProcessRef(BWPrcInfo pi)
        {
            BWPrcInfo known = _procs.Find(p => p.ProcessHandle == pi.ProcessHandle);
            if (known == null) _procs.Add(pi);
            else if (known != pi) known.update(pi);
        }

        public int removeProcessRef(BWPrcInfo pi) { _procs.RemoveAll(p => p.ProcessHandle == pi.ProcessHandle); return _procs.Count; }

        public bool handlesProcess(BWPrcInfo pi) { return _procs.Exists(p => p.GSID == pi.GSID && p.ProcessHandle == pi.ProcessHandle); }

        public void updateProcess(BWPrcInfo pi) { addProcessRef(pi); }

        public void updateLabel(string label) { Button.Text = label; }

        public void updateImage(Image img) { Button.Image = img; }

        public void updateToolTip(string tip) { Button.ToolTipText = tip; }

        /// <summary>
        /// Marks this tab as the selected one; with notify the select request is raised too.
        /// </summary>
        public void select(bool notify)
        {
            if (notify && _owner != null && !_owner.request(BWExtTabs.SELECT, this)) return;
            if (_owner != null)
                foreach (BWExtTab t in _owner.All)
                {
                    t.IsSelected = t == this;
                    t.Button.Font = new Font(t.Button.Font, t.IsSelected ? FontStyle.Bold : FontStyle.Regular);
                }
        }
    }

    public class BWExtTabs
    {
        ToolStrip _strip;
        List<BWExtTab> _tabs = new List<BWExtTab>();

        public event BWExtTabDelegate OnSelectRequest;
        public event BWExtTabDelegate OnCloseRequest;
        public event BWExtTabDelegate OnUndockRequest;

        internal BWExtTabs(ToolStrip strip) { _strip = strip; }

        internal IEnumerable<BWExtTab> All { get { return _tabs; } }

        internal const int SELECT = 0, CLOSE = 1, UNDOCK = 2;

        internal bool request(int kind, BWExtTab t)
        {
            BWExtTabDelegate d = kind == SELECT ? OnSelectRequest : kind == CLOSE ? OnCloseRequest : OnUndockRequest;
            return d != null && d(t);
        }

        public void add(BWExtTab t)
        {
            t._owner = this;
            _tabs.Add(t);
            _strip.Items.Add(t.Button);
        }

        public void remove(Predicate<BWExtTab> match)
        {
            foreach (BWExtTab t in _tabs.FindAll(match))
            {
                _tabs.Remove(t);
                t.Button.Dispose();
            }
        }

        public BWExtTab getTab(Predicate<BWExtTab> match) { return _tabs.Find(match); }

        public void scrollIntoView(BWExtTab t, bool notify) { t.Button.Overflow = ToolStripItemOverflow.Never; }

        public void setBusy(bool state, TabBusyLevel level, Predicate<BWExtTab> match)
        {
            foreach (BWExtTab t in _tabs.FindAll(match)) { t.IsBusy = state; t.Button.ForeColor = state ? SystemColors.GrayText : SystemColors.ControlText; }
        }

        internal void clear() { remove(t => true); }
    }

    public class BWExtTabStrip : ToolStrip
    {
        public BWExtTabs Tabs { get; private set; }

        public BWExtTabStrip()
        {
            Tabs = new BWExtTabs(this);
            Stretch = true;
        }

        public void setConfigFrag(BWConfigFrag frag)
        {
            Renderer = new BWConfigRenderer(frag);
        }

        public void clear()
        {
            Tabs.clear();
        }
    }

    public delegate bool BWHotKeyAction(Control root, Control c);

    public class BWHotKeyEntry
    {
        public Keys Key { get; private set; }
        public string Action { get; private set; }
        public BWHotKeyAction Handler { get; private set; }

        public BWHotKeyEntry(Keys key, string action, BWHotKeyAction handler)
        {
            Key = key;
            Action = action;
            Handler = handler;
        }
    }

    /// <summary>
    /// Hot keys of the application; Subsys hotkeys/&lt;action&gt; may give the key of an action.
    /// </summary>
    public static class BWHotKeyHook
    {
        static List<BWHotKeyEntry> _entries = new List<BWHotKeyEntry>();
        static Dictionary<string, Form> _tools = new Dictionary<string, Form>();

        public static void addEntry(BWHotKeyEntry e)
        {
            _entries.RemoveAll(x => x.Action == e.Action);
            _entries.Add(e);
        }

        public static bool handlesGlobalAction(string action, out Keys key)
        {
            key = BWSubsys.Default.getValue(Keys.None, "hotkeys", action);
            return key != Keys.None;
        }

        /// <summary>
        /// Runs the entry of key; true when it handled the key.
        /// </summary>
        public static bool process(Control root, Control c, Keys key)
        {
            BWHotKeyEntry e = _entries.Find(x => x.Key == key);
            return e != null && e.Handler(root, c);
        }

        /// <summary>
        /// Opens the satellite tool window name, or closes it when open; answers the window
        /// opened, else null.
        /// </summary>
        public static object toggleTool(string name)
        {
            Form f;
            if (_tools.TryGetValue(name, out f) && !f.IsDisposed)
            {
                _tools.Remove(name);
                f.Close();
                return null;
            }
            f = BWSysUtils.startSatelliteTool(name, name, "open", BWController._globalDict["MainController"], null) as Form;
            if (f != null)
            {
                _tools[name] = f;
                f.FormClosed += (o, e) => _tools.Remove(name);
            }
            return f;
        }
    }

    public static class BWKeyHook
    {
        /// <summary>
        /// Lets the form see the keys of its menu accelerators before its controls do.
        /// </summary>
        public static void processAccels(Form f)
        {
            f.KeyPreview = true;
        }
    }

    /// <summary>
    /// Images of the client from the res folder beside the program (name.png, .gif or .ico).
    /// </summary>
    public static class BWResourceManager
    {
        static Dictionary<string, object> _cache = new Dictionary<string, object>();

        public static T getResource<T>(string name) where T : class
        {
            T r = getResource<T>(name, null);
            if (r == null) throw new FileNotFoundException("No resource " + name);
            return r;
        }

        public static T getResource<T>(string name, T def) where T : class
        {
            if (string.IsNullOrEmpty(name)) return def;
            lock (_cache)
            {
                object o;
                if (!_cache.TryGetValue(name, out o))
                {
                    // File names match whatever their case, as on Windows.
                    string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res");
                    string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
                    string f = new[] { "", ".png", ".gif", ".ico" }.Select(x => files.FirstOrDefault(p => string.Equals(Path.GetFileName(p), name + x, StringComparison.OrdinalIgnoreCase)))
                        .FirstOrDefault(p => p != null);
                    o = f == null ? null : f.EndsWith(".ico") ? (object)new Icon(f) : new Bitmap(f);
                    _cache[name] = o;
                }
                return (o as T) ?? def;
            }
        }
    }

    public delegate bool BWAnimationFrame(Image img, int currentFrame, object tag);

    /// <summary>
    /// Steps through the frames of an animated image and calls back for each.
    /// </summary>
    public class BWImageAnimator
    {
        Image _img;
        volatile bool _run;

        public bool Animating { get { return _run; } }

        public BWImageAnimator(Image img)
        {
            _img = img;
        }

        public static bool canAnimate(Image img)
        {
            return ImageAnimator.CanAnimate(img);
        }

        public void start(BWAnimationFrame frame)
        {
            _run = true;
            new Thread(() =>
            {
                FrameDimension dim = new FrameDimension(_img.FrameDimensionsList[0]);
                int count = _img.GetFrameCount(dim), i = 0;
                while (_run)
                {
                    lock (_img) _img.SelectActiveFrame(dim, i);
                    if (!frame(_img, i, null)) break;
                    i = (i + 1) % count;
                    Thread.Sleep(100);
                }
                _run = false;
            }) { IsBackground = true }.Start();
        }

        public void stop(bool reset)
        {
            _run = false;
            if (reset) lock (_img) _img.SelectActiveFrame(new FrameDimension(_img.FrameDimensionsList[0]), 0);
        }
    }

    public static class BWRenderUtils
    {
        public static Image resizeBitmap(Image img, int width, int height)
        {
            return new Bitmap(img, width, height);
        }

        /// <summary>
        /// Saves an image of the control as it shows on the screen (a window with its frame) as a
        /// PNG in the log folder and answers its path. Taken from the screen, as Mono's
        /// DrawToBitmap leaves out the child controls.
        /// </summary>
        public static string screenShot(Control c)
        {
            string f = Path.Combine(BWRuntime.LogDir, string.Format("screenshot_{0:yyyyMMdd_HHmmss_fff}.png", DateTime.Now));
            Rectangle r = c is Form ? c.Bounds : c.RectangleToScreen(c.ClientRectangle);
            // A menu that ran the command is closed and the window painted again first.
            Application.DoEvents();
            c.Refresh();
            using (Bitmap b = new Bitmap(r.Width, r.Height))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                b.Save(f, ImageFormat.Png);
            }
            BWLog.dbg("Screenshot: " + f);
            return f;
        }
    }

    public static class BWUIUtils
    {
        public static bool isTransparentImage(Image img)
        {
            return img != null && Image.IsAlphaPixelFormat(img.PixelFormat);
        }
    }

    public enum BWMessageBoxType { INFO, WARNING, ERROR, QUESTION }

    public static class BWMessageBox
    {
        public static DialogResult Show(Control owner, BWMessageBoxType type, string title, string msg, DialogResult def)
        {
            MessageBoxIcon icon = type == BWMessageBoxType.ERROR ? MessageBoxIcon.Error : type == BWMessageBoxType.WARNING ? MessageBoxIcon.Warning
                : type == BWMessageBoxType.QUESTION ? MessageBoxIcon.Question : MessageBoxIcon.Information;
            return MessageBox.Show(owner, msg, title, def == DialogResult.OK ? MessageBoxButtons.OK : MessageBoxButtons.OKCancel, icon);
        }
    }

    public delegate void BWPortletDelegate(BWPortlet src);

    /// <summary>
    /// A portlet of the server's portal page.
    /// </summary>
    public class BWPortlet
    {
        public static event BWPortletDelegate OnPortletCreated;
        public static event BWPortletDelegate OnPortletDestroyed;

        public string Id { get; private set; }
    }
}
