// Replacement of the BWSmartClientCore client library (not available here): processes, dialogs and commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BWSmartClientCore
{
    /// <summary>
    /// A process of a session, built from the arguments of a server event or a page call.
    /// </summary>
    public class BWPrcInfo : ICloneable
    {
        public enum VisualizationHint { Normal, Invisible, Splash, Hidden, Popup, ModalPopup }

        public string GSID { get; set; }
        public int SessionID { get; set; }
        public int ProcessHandle { get; set; }
        public int MasterHandle { get; set; }
        public int SubHandle { get; set; }
        public int Level { get; set; }
        public string PrcName { get; set; }
        public string DspName { get; set; }
        public string Details { get; set; }
        public string CurrentStep { get; set; }
        public string StartTime { get; set; }
        public string Context { get; set; }
        public string SubContext { get; set; }
        public int Notification { get; set; }
        public bool IsCurrent { get; set; }
        public VisualizationHint VisualizationHints { get; set; }
        public DateTime LastAccessTime { get; set; }
        public BWDialog Dialog { get; set; }

        public string UniqueID { get { return string.Format("{0}_{1}", GSID, ProcessHandle); } }

        public BWPrcInfo(Hashtable args)
        {
            GSID = str(args, "GSID");
            SessionID = num(args, "SessionID");
            ProcessHandle = num(args, "Handle");
            MasterHandle = num(args, "MasterHandle");
            SubHandle = num(args, "SubHandle");
            Level = num(args, "Level");
            PrcName = str(args, "Name");
            DspName = str(args, "DisplayName") ?? str(args, "Display") ?? PrcName;
            Details = str(args, "Details");
            CurrentStep = str(args, "CurrentStep");
            StartTime = str(args, "StartTime");
            Context = str(args, "Context");
            SubContext = str(args, "SubContext");
            Notification = num(args, "Notification");
            IsCurrent = args["Current"] != null && Convert.ToBoolean(args["Current"]);
            VisualizationHints = BWSysUtils.parseEnum(str(args, "VisualizationHints"), VisualizationHint.Normal);
            LastAccessTime = DateTime.Now;
        }

        static string str(Hashtable args, string key)
        {
            return args[key] != null ? args[key].ToString() : null;
        }

        static int num(Hashtable args, string key)
        {
            int i;
            return args[key] != null && int.TryParse(args[key].ToString(), out i) ? i : 0;
        }

        /// <summary>
        /// Takes the values of a newer report of the same process.
        /// </summary>
        internal void update(BWPrcInfo pi)
        {
            DspName = pi.DspName ?? DspName;
            Details = pi.Details ?? Details;
            CurrentStep = pi.CurrentStep ?? CurrentStep;
            Notification = pi.Notification;
            IsCurrent = pi.IsCurrent;
            LastAccessTime = DateTime.Now;
            showStep();
        }

        internal void showStep()
        {
            if (Dialog != null && Dialog._ctrl.Controls.Count > 0)
                Dialog._ctrl.Controls[0].Text = string.Format("{0}\n{1}", DspName, CurrentStep);
        }

        public object Clone()
        {
            BWPrcInfo pi = (BWPrcInfo)MemberwiseClone();
            pi.Dialog = null;
            return pi;
        }

        BWSession session(BWController c)
        {
            return c.getSessionByGlobalID(GSID) ?? c.CurrentSession;
        }

        public void select(BWController c)
        {
            BWSession s = session(c);
            if (s == null) return;
            c.selectSession(s);
            s.selectProcess(ProcessHandle);
        }

        public void closeRequest(BWController c)
        {
            BWSession s = session(c);
            if (s != null) s.postCmd("closeProcess", ProcessHandle);
        }

        public void cancel(BWController c)
        {
            session(c).cancelProcess(ProcessHandle);
        }

        public void back(BWController c)
        {
            session(c).postCmd("back", ProcessHandle);
        }

        public Image getImage(BWSession s)
        {
            return BWResourceManager.getResource<Image>(PrcName, null);
        }

        public bool isHidden()
        {
            return VisualizationHints == VisualizationHint.Invisible || VisualizationHints == VisualizationHint.Hidden;
        }

        public bool isTabItem()
        {
            return Level == 0 && !isHidden();
        }

        public bool isModalPopup()
        {
            return VisualizationHints == VisualizationHint.ModalPopup;
        }

        public void dispose()
        {
            if (Dialog != null) Dialog._ctrl.Dispose();
            Dialog = null;
        }
    }

    public static class BWClientProcess
    {
        /// <summary>
        /// A process report must name its session; one without a process handle stands for the
        /// session itself.
        /// </summary>
        public static BWPrcInfo verify(BWPrcInfo pi)
        {
            if (pi.GSID == null) throw new ArgumentException("Process report without session");
            return pi;
        }
    }

    public enum EventSync { Asynchronous, Synchronous }

    public class BWElement
    {
        public string Id { get; set; }
        public BWEvents Events { get; private set; }

        public BWElement(string id)
        {
            Id = id;
            Events = new BWEvents();
        }
    }

    /// <summary>
    /// An element of a dialog that is a control.
    /// </summary>
    public class BWCtrl : BWElement
    {
        public Control Control { get; private set; }

        public BWCtrl(string id, Control c) : base(id)
        {
            Control = c;
        }
    }

    public class BWEvents
    {
        Dictionary<string, BWEvent> _events = new Dictionary<string, BWEvent>();

        public BWEvent getEvent(string name)
        {
            BWEvent e;
            if (!_events.TryGetValue(name, out e)) _events[name] = e = new BWEvent();
            return e;
        }
    }

    public class BWEvent
    {
        public EventSync Sync { get; set; }

        /// <summary>
        /// Adds handler to the .NET event name of the element's control.
        /// </summary>
        public void addHandler(BWCtrl c, string name, EventHandler handler)
        {
            c.Control.GetType().GetEvent(name).AddEventHandler(c.Control, handler);
        }
    }

    public class BWDialog
    {
        public string Id;
        public string title;
        public bool modal;
        public Control _ctrl;
        List<BWElement> _elements = new List<BWElement>();

        public BWDialog(string id, string title, Control ctrl)
        {
            Id = id;
            this.title = title;
            _ctrl = ctrl;
        }

        public BWElement lookupElement(string id)
        {
            return _elements.Find(e => e.Id == id);
        }
    }

    public class BWDialogContainer
    {
        List<BWDialog> _dialogs = new List<BWDialog>();

        internal void add(BWDialog dlg)
        {
            if (!_dialogs.Contains(dlg)) _dialogs.Add(dlg);
        }

        public void closeDialog(string id)
        {
            foreach (BWDialog d in _dialogs.Where(d => d.Id == id).ToList())
            {
                _dialogs.Remove(d);
                Form f = d._ctrl.Parent as Form;
                d._ctrl.Dispose();
                if (f != null) f.Close();
            }
        }

        public void closeDialogs()
        {
            foreach (BWDialog d in _dialogs.ToList()) closeDialog(d.Id);
        }
    }

    public interface BWDlgTagProvider
    {
        BWDialogTag getDlgTag();
    }

    /// <summary>
    /// Keeps the dialogs of a window above it (z-order modality).
    /// </summary>
    public class BWDialogTag
    {
        public Form Owner { get; private set; }

        public BWDialogTag(Form owner)
        {
            Owner = owner;
        }
    }

    public enum ScriptAction
    {
        SessionEstablished, FlushClassic, RequestFullScreen, StartProcess, ProcessCreated, ProcessUpdated, ProcessTerminated,
        SwitchToClassic, SwitchToWeb, ExecProgram, KillProgram, ExecClassicCmd, IsProgInstalled, CheckConnect, CloseSessions,
        SwitchSession, ConnectionLost, SessionDied, BlankViewport, Print, GoHome, SetProgress, OpenWindow
    }

    /// <summary>
    /// The process a queued command goes to.
    /// </summary>
    public class BWHPrcContainer
    {
        public int ProcessHandle { get; private set; }

        public BWHPrcContainer(int handle)
        {
            ProcessHandle = handle;
        }
    }

    public class BWCmdEntry
    {
        public BWHPrcContainer Process { get; private set; }
        public string Cmd { get; private set; }
        public int Flags { get; private set; }
        public string[] Args { get; private set; }

        public static BWCmdEntry createCmd(BWHPrcContainer prc, string cmd, int flags, params string[] args)
        {
            return new BWCmdEntry { Process = prc, Cmd = cmd, Flags = flags, Args = args };
        }
    }

    public static class BWCmdQueue
    {
        /// <summary>
        /// Posts the command to the session, after the handle of its process where it has one.
        /// </summary>
        public static void post(BWSession s, BWCmdEntry ce)
        {
            if (s == null) return;
            List<object> args = new List<object>();
            if (ce.Process != null) args.Add(ce.Process.ProcessHandle);
            args.AddRange(ce.Args);
            s.postCmd(ce.Cmd, args.ToArray());
        }
    }
}
