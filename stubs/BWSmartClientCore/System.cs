// Replacement of the BWSmartClientCore client library (not available here): system utilities and service proxies.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BWSmartClientCore
{
    public static class BWSysUtils
    {
        public static bool equalsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static T parseEnum<T>(string s, T def) where T : struct
        {
            T v;
            return !string.IsNullOrEmpty(s) && Enum.TryParse(s, true, out v) ? v : def;
        }

        public static string buildPath(string baseUrl, string rel)
        {
            return (baseUrl ?? string.Empty).TrimEnd('/') + "/" + (rel ?? string.Empty).TrimStart('/');
        }

        /// <summary>
        /// An absolute URI as it is, a path relative to the program's folder as a file URI.
        /// </summary>
        public static Uri createLocalUri(string s)
        {
            Uri u;
            if (Uri.TryCreate(s, UriKind.Absolute, out u)) return u;
            return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s));
        }

        public static bool tryDeserialize<T>(out T result, string xml)
        {
            try
            {
                using (StringReader r = new StringReader(xml))
                    result = (T)new XmlSerializer(typeof(T)).Deserialize(r);
                return true;
            }
            catch (Exception x)
            {
                BWLog.error("Cannot read " + typeof(T).Name, x);
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// Runs op on the thread of c, waiting up to timeout ms for it when called from another
        /// thread.
        /// </summary>
        public static void uiOp(Control c, MethodInvoker op, int timeout = 0)
        {
            if (c != null && c.IsHandleCreated && c.InvokeRequired)
            {
                IAsyncResult r = c.BeginInvoke(op);
                if (timeout > 0) r.AsyncWaitHandle.WaitOne(timeout);
            }
            else if (c == null || !c.IsDisposed)
                op();
        }

        public static void processLater(int ms, Control c, Action<object> a)
        {
            Task.Delay(ms).ContinueWith(t => a(c));
        }

        /// <summary>
        /// Checks done every period, at most count times, and calls then with true once it holds
        /// (false when it never did).
        /// </summary>
        public static void periodicTask(Func<int, bool> done, Action<bool> then, TimeSpan period, int count)
        {
            Task.Run(() =>
            {
                for (int i = 0; i < count; i++)
                {
                    if (done(i)) { then(true); return; }
                    Thread.Sleep(period);
                }
                then(false);
            });
        }

        public static void setWaitCursor(Control c, bool wait)
        {
            c.Cursor = wait ? Cursors.WaitCursor : Cursors.Default;
        }

        public static void setProperty(string name, string value, object target, object tag)
        {
            PropertyInfo p = target.GetType().GetProperty(name);
            if (p != null) p.SetValue(target, XMLUtils.convert<object>(value, value) is string && p.PropertyType != typeof(string)
                ? System.ComponentModel.TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(value) : value);
        }

        /// <summary>
        /// Keeps a window saved on a screen that is gone on the nearest screen.
        /// </summary>
        public static Rectangle screenAdjust(Rectangle r)
        {
            Rectangle wa = Screen.GetWorkingArea(r);
            if (wa.IntersectsWith(r)) return r;
            return new Rectangle(wa.X, wa.Y, Math.Min(r.Width, wa.Width), Math.Min(r.Height, wa.Height));
        }

        public static bool isAutoClientPlay()
        {
            return BWRobot.Default.IsPlaying;
        }

        /// <summary>
        /// Other running processes of this program: same process name, or under Mono the same
        /// program in their command line.
        /// </summary>
        public static Process[] getOtherRunningInstances()
        {
            Process me = Process.GetCurrentProcess();
            string exe = Path.GetFileName(Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : me.ProcessName);
            List<Process> others = Process.GetProcessesByName(me.ProcessName).Where(p => p.Id != me.Id).ToList();
            if (Directory.Exists("/proc"))
                foreach (string d in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(d), out pid) || pid == me.Id || others.Exists(p => p.Id == pid)) continue;
                    try
                    {
                        string[] cmd = File.ReadAllText(Path.Combine(d, "cmdline")).Split('\0');
                        if (cmd.Length > 1 && cmd.Take(3).Skip(1).Any(a => Path.GetFileName(a) == exe))
                            others.Add(Process.GetProcessById(pid));
                    }
                    catch (Exception) { }
                }
            return others.ToArray();
        }

        public static void instancesToFront(Process[] others)
        {
            foreach (Process p in others)
                BWLog.dbg("Already running: " + p.Id);
        }

        /// <summary>
        /// Loads the satellite assembly beside the program, creates its type typeName and calls
        /// method with the controller and arg; answers the method's result.
        /// </summary>
        public static object startSatelliteTool(string assembly, string typeName, string method, object ctrl, string arg)
        {
            try
            {
                Assembly a = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly + ".dll"));
                Type t = a.GetType(assembly + "." + typeName, true);
                object tool = Activator.CreateInstance(t);
                return t.GetMethod(method).Invoke(tool, new object[] { ctrl, arg });
            }
            catch (Exception x)
            {
                BWLog.error("Satellite tool " + assembly + " not started", x);
                return null;
            }
        }

        /// <summary>
        /// Joins arguments to a command line, quoting those with spaces or quotes.
        /// </summary>
        public static string getQuotedCmdlineArgs(string[] args)
        {
            return string.Join(" ", (args ?? new string[0]).Select(a => a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 && a.Length > 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\""));
        }
    }

    /// <summary>
    /// Work on a background thread whose result is handed to the UI thread of a control.
    /// </summary>
    public static class BWTask
    {
        public static void process(Func<object> work, Action<object> done, Control ctx)
        {
            process(work, done, ctx, null);
        }

        public static void process(Func<object> work, Action<object> done, Control ctx, string name)
        {
            start(ThreadPriority.Normal, work, done, ctx, name);
        }

        public static void process(int priority, Func<object> work, Action<object> done, Control ctx)
        {
            start((ThreadPriority)priority, work, done, ctx, null);
        }

        static void start(ThreadPriority prio, Func<object> work, Action<object> done, Control ctx, string name)
        {
            new Thread(() =>
            {
                object r = work();
                if (ctx.IsDisposed) return;
                while (!ctx.IsHandleCreated && !ctx.IsDisposed) Thread.Sleep(20);
                ctx.BeginInvoke(new MethodInvoker(() => done(r)));
            }) { IsBackground = true, Priority = prio, Name = name }.Start();
        }
    }

    public static class Win32
    {
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_NCHITTEST = 0x0084;
        public const int HTCLIENT = 1;
        public const int HTCAPTION = 2;

        public enum PROCESS_DPI_AWARENESS { Process_DPI_Unaware = 0, Process_System_DPI_Aware = 1, Process_Per_Monitor_DPI_Aware = 2 }

        [StructLayout(LayoutKind.Sequential)]
        public struct DwmMargins { public int Left, Right, Top, Bottom; }

        static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        [DllImport("dwmapi.dll")] static extern int DwmIsCompositionEnabled(out bool enabled);
        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")] static extern int dwmExtend(IntPtr hwnd, ref DwmMargins m);
        [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS value);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        public static bool IsGlassEnabled
        {
            get
            {
                bool on = false;
                try { if (IsWindows) DwmIsCompositionEnabled(out on); } catch (Exception) { }
                return on;
            }
        }

        public static Color GlassColor { get { return Color.Black; } }

        public static void DwmExtendFrameIntoClientArea(IntPtr hwnd, ref DwmMargins m)
        {
            if (IsWindows) dwmExtend(hwnd, ref m);
        }

        public static void VSetProcessDpiAwareness(PROCESS_DPI_AWARENESS value)
        {
            try { if (IsWindows) SetProcessDpiAwareness(value); } catch (Exception) { }
        }

        public static void enableRedraw(Control c, bool on)
        {
            if (IsWindows) SendMessage(c.Handle, 0x000B, (IntPtr)(on ? 1 : 0), IntPtr.Zero);
            if (on) c.Refresh();
        }
    }

    public static class WinInet
    {
        public static bool CheckInternetConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }

    public static class ScreenCapture
    {
        public static Bitmap CaptureWindow(IntPtr handle)
        {
            Control c = Control.FromHandle(handle);
            Bitmap b = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height));
            c.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
            return b;
        }
    }

    /// <summary>
    /// Server certificates that the user accepts: Subsys system/usercerts names the chain
    /// errors (X509ChainStatusFlags) to let pass.
    /// </summary>
    public static class BWCert
    {
        static X509ChainStatusFlags Allowed
        {
            get { return BWSysUtils.parseEnum(BWSubsys.Default.getValue("NoError", "system", "usercerts").Replace('|', ','), X509ChainStatusFlags.NoError); }
        }

        public static bool handleUserCerts()
        {
            return Allowed != X509ChainStatusFlags.NoError;
        }

        public static bool validate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None || chain == null) return false;
            return chain.ChainStatus.All(s => (s.Status & ~Allowed) == X509ChainStatusFlags.NoError);
        }

        public static bool validate(X509Certificate cert)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                bool ok = chain.Build(new X509Certificate2(cert));
                return validate(null, cert, chain, ok ? SslPolicyErrors.None : SslPolicyErrors.RemoteCertificateChainErrors);
            }
        }
    }

    public class BWVersionServiceProxy
    {
        public static BWVersionServiceProxy Default = new BWVersionServiceProxy();

        public string getVersion()
        {
            return BWVersion.AppVersion + " (Build " + BWVersion.AppBuild + ")";
        }
    }

    public static class BWCtrlTypeRegistry
    {
        static Dictionary<string, Type> _types;

        /// <summary>
        /// Registers the control types of the loaded assemblies by name.
        /// </summary>
        public static void init()
        {
            Dictionary<string, Type> d = new Dictionary<string, Type>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                try { foreach (Type t in a.GetExportedTypes().Where(t => typeof(Control).IsAssignableFrom(t))) d[t.Name] = t; }
                catch (Exception) { }
            _types = d;
        }
    }

    public static class BWWebUtils
    {
        public static bool isUriAvailable(Uri u)
        {
            if (u.IsFile) return File.Exists(u.LocalPath);
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(u);
                rq.Method = "HEAD";
                rq.Timeout = 5000;
                using (HttpWebResponse r = (HttpWebResponse)rq.GetResponse())
                    return r.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }

    public static class BWNetUtils
    {
        public static void applyCookies(WebClient wc, string url, BWSession s)
        {
            if (s != null && !string.IsNullOrEmpty(s.SessionCookie))
                wc.Headers[HttpRequestHeader.Cookie] = s.SessionCookie.Split(';')[0];
        }
    }

    public class BWRobot
    {
        public static BWRobot Default = new BWRobot();

        public bool IsRecording { get; set; }
        public bool IsPlaying { get; set; }
    }

    public static class BWMedia
    {
        /// <summary>
        /// Plays sounds/name.wav beside the program where there is one.
        /// </summary>
        public static void playSound(string name)
        {
            string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sounds", name + ".wav");
            if (File.Exists(f))
                try { new System.Media.SoundPlayer(f).Play(); } catch (Exception) { }
        }
    }

    public static class BWBrowser
    {
        public static void setZoom(HtmlDocument doc, float scale)
        {
            if (doc != null && doc.Body != null)
                doc.Body.Style = "zoom:" + (int)(scale * 100) + "%";
        }
    }

    public static class BWBrowserUtils
    {
        public static void clearCache()
        {
            if (Directory.Exists(BWConfig.CefSharpDir)) Directory.Delete(BWConfig.CefSharpDir, true);
        }
    }

    /// <summary>
    /// Gives the scripts of a page in the WebBrowser the window.external object.
    /// </summary>
    [ComVisible(true)]
    public class BrowserRemotingProxy
    {
        public static void applyTo(WebBrowser wb, bool allowCommands)
        {
            if (allowCommands) wb.ObjectForScripting = new BrowserRemotingProxy();
        }
    }

    /// <summary>
    /// The local programs that the pages may start: Subsys progmap/prog elements with the
    /// attributes name, file, args and dir.
    /// </summary>
    public static class BWRemoteFileProcessor
    {
        public static bool applyProgMap(string name, ProcessStartInfo psi)
        {
            System.Xml.XmlNode n = XMLUtils.selectNodes(BWSubsys.Default.DocElement, "progmap", "prog").FirstOrDefault(x => XMLUtils.getAttrVal(x, "name", null) == name);
            if (n == null)
            {
                psi.FileName = name;
                return false;
            }
            psi.FileName = XMLUtils.getAttrVal(n, "file", name);
            psi.Arguments = XMLUtils.getAttrVal(n, "args", string.Empty);
            psi.WorkingDirectory = XMLUtils.getAttrVal(n, "dir", string.Empty);
            psi.UseShellExecute = false;
            return true;
        }
    }

    public class BWActivityWatchdog
    {
        public static BWActivityWatchdog Default = new BWActivityWatchdog();

        public bool Active { get; private set; }

        public void stop()
        {
            Active = false;
        }
    }

    public static class BWAboutClient
    {
        /// <summary>
        /// Shows the about text that Subsys about/text configures; false without one.
        /// </summary>
        public static bool showCustomInfo(Form owner)
        {
            string text = BWSubsys.Default.getValue(string.Empty, "about", "text");
            if (string.IsNullOrEmpty(text)) return false;
            MessageBox.Show(owner, XMLUtils.renormalizeXMLText(text), BWSubsys.Default.getValue("Info", "about", "title"));
            return true;
        }
    }
}

namespace BWSmartClientCore
{
    /// <summary>
    /// The local update service: the program that Subsys update/service names. A pending
    /// update is marked by the file update.pending in the user's folder.
    /// </summary>
    public class BWUpdateServiceProxy
    {
        public static BWUpdateServiceProxy Default = new BWUpdateServiceProxy();

        string Service { get { return BWSubsys.Default.getValue(string.Empty, "update", "service"); } }

        public bool IsServiceInstalled { get { return Service.Length > 0 && File.Exists(Service); } }

        public bool check()
        {
            return File.Exists(Path.Combine(BWXmlConfig.UserDir, "update.pending"));
        }

        /// <summary>
        /// Starts the update service for server and user; false when it ends at once with an error.
        /// </summary>
        public bool start(BWSession s, Form owner, string server, string user, string passwd)
        {
            if (s == null || !s.Connected) return false;
            Process p = Process.Start(new ProcessStartInfo(Service, BWSysUtils.getQuotedCmdlineArgs(new[] { "-server=" + server, "-usr=" + user })) { UseShellExecute = false });
            return !p.WaitForExit(2000) || p.ExitCode == 0;
        }
    }

    /// <summary>
    /// The local application service: the program that Subsys startup/appservicecmd names. Stop
    /// also ends one left running by an earlier start, found by its program name.
    /// </summary>
    public class BWAppServiceProxy
    {
        public static BWAppServiceProxy Default = new BWAppServiceProxy();
        Process _service;

        static string Cmd { get { return BWSubsys.Default.getValue(string.Empty, "startup", "appservicecmd"); } }

        public bool start()
        {
            string cmd = Cmd;
            if (cmd.Length == 0) return false;
            try
            {
                _service = Process.Start(new ProcessStartInfo(cmd) { UseShellExecute = false });
                return !_service.HasExited;
            }
            catch (Exception x)
            {
                BWLog.error("Application service not started: " + cmd, x);
                return false;
            }
        }

        public void stop(bool wait)
        {
            List<Process> all = Cmd.Length == 0 ? new List<Process>()
                : Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Cmd)).ToList();
            if (_service != null && !_service.HasExited && !all.Exists(p => p.Id == _service.Id)) all.Add(_service);
            foreach (Process p in all)
            {
                p.Kill();
                if (wait) p.WaitForExit();
            }
            _service = null;
        }
    }
}
