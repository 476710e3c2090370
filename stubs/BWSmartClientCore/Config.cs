// Replacement of the BWSmartClientCore client library (not available here): configuration files.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace BWSmartClientCore
{
    /// <summary>
    /// An XML configuration: config/&lt;name&gt;.xml beside the program, or with perUser the
    /// user's own file of that name, which save writes and the next start reads.
    /// </summary>
    public class BWXmlConfig
    {
        public const string BW_NAMESPACE = "urn:bwsmartclient";
        static Dictionary<string, BWXmlConfig> _configs = new Dictionary<string, BWXmlConfig>();

        XmlDocument _doc = new XmlDocument();
        string _file;

        public XmlElement DocElement { get { return _doc.DocumentElement; } }

        public static string ConfigDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"); } }

        public static string UserDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalnoVio"); }
        }

        public static BWXmlConfig getConfig(string name, bool perUser, Action<BWXmlConfig> onLoad)
        {
            lock (_configs)
            {
                BWXmlConfig c;
                if (!_configs.TryGetValue(name, out c))
                {
                    c = new BWXmlConfig(Path.Combine(perUser ? UserDir : ConfigDir, name + ".xml"), name);
                    _configs[name] = c;
                    if (onLoad != null) onLoad(c);
                }
                return c;
            }
        }

        BWXmlConfig(string file, string root)
        {
            _file = file;
            if (File.Exists(file))
            {
                try { _doc.Load(file); }
                catch (Exception x) { BWLog.error("Bad configuration " + file, x); }
            }
            if (_doc.DocumentElement == null)
                _doc.AppendChild(_doc.CreateElement(root));
        }

        XmlElement lookup(string[] path, bool create)
        {
            XmlElement e = DocElement;
            foreach (string p in path)
            {
                XmlElement n = e.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == p);
                if (n == null)
                {
                    if (!create) return null;
                    n = (XmlElement)e.AppendChild(_doc.CreateElement(p));
                }
                e = n;
            }
            return e;
        }

        public T getValue<T>(T def, params string[] path)
        {
            XmlElement e = lookup(path, false);
            if (e == null) return def;
            return XMLUtils.convert(XMLUtils.ownText(e), def);
        }

        public Color getColor(Color def, params string[] path)
        {
            XmlElement e = lookup(path, false);
            string v = e == null ? string.Empty : XMLUtils.ownText(e);
            if (v.Length == 0) return def;
            try { return ColorTranslator.FromHtml(v); }
            catch (Exception) { return def; }
        }

        public void setValue(object value, params string[] path)
        {
            XmlElement e = lookup(path, true);
            foreach (XmlNode n in e.ChildNodes.OfType<XmlCharacterData>().ToList()) e.RemoveChild(n);
            e.PrependChild(_doc.CreateTextNode(XMLUtils.toText(value)));
        }

        public void save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            _doc.Save(_file);
        }

        /// <summary>
        /// Replaces {BASE_URL} with the current base URL and {NAME} with the environment variable
        /// NAME where one is set.
        /// </summary>
        public void resolveVars(ref string val)
        {
            if (string.IsNullOrEmpty(val)) return;
            val = Regex.Replace(val, @"\{([A-Za-z_][A-Za-z0-9_]*)\}", m =>
            {
                if (m.Groups[1].Value == "BASE_URL") return BWVars.BaseUrl ?? string.Empty;
                return Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? m.Value;
            });
        }

        /// <summary>
        /// The value at path names a page: an existing file (beside the program or absolute) gives
        /// its path and text, an absolute URL gives the URL. Without either, def names an embedded
        /// resource whose text becomes the content.
        /// </summary>
        public bool prepareTextResource(ref string uri, ref string content, string def, params string[] path)
        {
            string v = getValue(string.Empty, path);
            resolveVars(ref v);
            if (!string.IsNullOrEmpty(v))
            {
                string f = Path.IsPathRooted(v) ? v : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
                Uri u;
                if (File.Exists(f))
                {
                    uri = f;
                    content = File.ReadAllText(f);
                    return true;
                }
                if (Uri.TryCreate(v, UriKind.Absolute, out u) && !u.IsFile)
                {
                    uri = v;
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(def))
            {
                foreach (Assembly a in new[] { Assembly.GetEntryAssembly() }.Concat(AppDomain.CurrentDomain.GetAssemblies()))
                {
                    Stream s = a == null || a.IsDynamic ? null : a.GetManifestResourceStream(def);
                    if (s != null)
                    {
                        using (StreamReader r = new StreamReader(s))
                            content = r.ReadToEnd();
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A part of a configuration below a fixed path.
    /// </summary>
    public class BWConfigFrag
    {
        BWXmlConfig _cfg;
        string[] _path;

        public BWConfigFrag(BWXmlConfig cfg, params string[] path)
        {
            _cfg = cfg;
            _path = path;
        }

        public T getValue<T>(T def, params string[] path)
        {
            return _cfg.getValue(def, _path.Concat(path).ToArray());
        }

        public Color getColor(Color def, params string[] path)
        {
            return _cfg.getColor(def, _path.Concat(path).ToArray());
        }
    }

    public static class XMLUtils
    {
        public static readonly XmlNamespaceManager BWNSManager = createNSManager();

        static XmlNamespaceManager createNSManager()
        {
            XmlNamespaceManager m = new XmlNamespaceManager(new NameTable());
            m.AddNamespace("bw", BWXmlConfig.BW_NAMESPACE);
            return m;
        }

        /// <summary>
        /// The text of the element itself, without that of its child elements.
        /// </summary>
        internal static string ownText(XmlNode e)
        {
            return string.Concat(e.ChildNodes.OfType<XmlCharacterData>().Where(n => !(n is XmlComment)).Select(n => n.Value)).Trim();
        }

        internal static T convert<T>(string text, T def)
        {
            try
            {
                Type t = typeof(T);
                if (t == typeof(string)) return (T)(object)text;
                if (t.IsEnum) return (T)Enum.Parse(t, text, true);
                return (T)TypeDescriptor.GetConverter(t).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            }
            catch (Exception)
            {
                return def;
            }
        }

        internal static string toText(object value)
        {
            if (value == null) return string.Empty;
            if (value is bool) return value.ToString().ToLower();
            return TypeDescriptor.GetConverter(value.GetType()).ConvertToString(null, CultureInfo.InvariantCulture, value);
        }

        public static XmlNode selectNode(XmlNode root, params string[] path)
        {
            return selectNodes(root, path).FirstOrDefault();
        }

        /// <summary>
        /// The child elements along path; "*" stands for any element.
        /// </summary>
        public static List<XmlNode> selectNodes(XmlNode root, params string[] path)
        {
            IEnumerable<XmlNode> nodes = new[] { root };
            foreach (string p in path)
                nodes = nodes.SelectMany(n => n.ChildNodes.OfType<XmlElement>().Where(e => p == "*" || e.LocalName == p)).Cast<XmlNode>();
            return nodes.ToList();
        }

        public static string getAttrVal(XmlNode node, string name, string def)
        {
            XmlAttribute a = node.Attributes[name];
            return a != null ? a.Value : def;
        }

        public static bool getBoolValue(XmlNode node, bool def)
        {
            return node == null ? def : convert(node.InnerText.Trim(), def);
        }

        /// <summary>
        /// Collapses the layout white space of a text element; "\n" written in the text becomes a
        /// line break.
        /// </summary>
        public static string renormalizeXMLText(string text)
        {
            return Regex.Replace(text, @"\s+", " ").Replace("\\n", "\n");
        }
    }

    public static class BWXmlConfigUtils
    {
        static string file(BWXmlConfig cfg, string[] path)
        {
            string f = cfg.getValue(string.Empty, path);
            if (string.IsNullOrEmpty(f)) return null;
            f = Path.IsPathRooted(f) ? f : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f);
            return File.Exists(f) ? f : null;
        }

        public static Icon getIcon(BWXmlConfig cfg, Icon def, params string[] path)
        {
            string f = file(cfg, path);
            return f != null ? new Icon(f) : def;
        }

        public static Image getImage(BWXmlConfig cfg, Image def, params string[] path)
        {
            string f = file(cfg, path);
            return f != null ? Image.FromFile(f) : def;
        }
    }

    public enum AppServiceInvoke { NEVER, ON_STARTUP, ON_EVERY_START }

    public static class BWConfig
    {
        public static BWXmlConfig Com = BWXmlConfig.getConfig("Com", false, null);

        public static string CefSharpDir { get { return Path.Combine(BWXmlConfig.UserDir, "cef"); } }

        public static AppServiceInvoke getAppServiceMode()
        {
            return BWSubsys.Default.getValue(AppServiceInvoke.NEVER, "startup", "appservice");
        }
    }

    public static class BWSubsys
    {
        public static BWXmlConfig Default = BWXmlConfig.getConfig("Subsys", false, null);

        public static bool UseZorderModality { get { return Default.getValue(false, "dialog", "zordermodality"); } }

        /// <summary>
        /// The scale the user chose (syscmd setScale), 1.0 by default.
        /// </summary>
        public static float USER_SCALE_FACTOR { get { return BWUser.Config.getValue(1.0f, "scale"); } }

        public static float LayoutScale { get { return USER_SCALE_FACTOR; } }
    }

    public static class BWUser
    {
        public static BWXmlConfig Config = BWXmlConfig.getConfig("User", true, null);

        /// <summary>
        /// The user's settings are read when the main window starts.
        /// </summary>
        public static void init(System.Windows.Forms.Form main)
        {
            Config.getValue(string.Empty, "user");
        }

        public static void updateScale(string factor)
        {
            Config.setValue(float.Parse(factor, CultureInfo.InvariantCulture), "scale");
            Config.save();
        }
    }

    /// <summary>
    /// The user's saved window bounds and state, with the dialog version they belong to.
    /// </summary>
    public class BWXmlAppSettings
    {
        public static BWXmlAppSettings Default = new BWXmlAppSettings();
        BWXmlConfig _cfg = BWXmlConfig.getConfig("AppSettings", true, null);

        public Version getViewVersion() { return new Version(_cfg.getValue("0.0", "view", "version")); }
        public void setViewVersion(Version v) { _cfg.setValue(v.ToString(), "view", "version"); }
        public Rectangle getViewBounds(Rectangle def) { return _cfg.getValue(def, "view", "bounds"); }
        public void setViewBounds(Rectangle r) { _cfg.setValue(r, "view", "bounds"); }
        public System.Windows.Forms.FormWindowState getViewState(System.Windows.Forms.FormWindowState def) { return _cfg.getValue(def, "view", "state"); }
        public void setViewState(System.Windows.Forms.FormWindowState s) { _cfg.setValue(s, "view", "state"); }
        public void save() { _cfg.save(); }

        public void storeView(System.Windows.Forms.Form f)
        {
            if (f == null) return;
            setViewBounds(f.WindowState == System.Windows.Forms.FormWindowState.Normal ? f.Bounds : f.RestoreBounds);
            setViewState(f.WindowState == System.Windows.Forms.FormWindowState.Minimized ? System.Windows.Forms.FormWindowState.Normal : f.WindowState);
            save();
        }
    }

    /// <summary>
    /// Error codes and their texts from Errors.xml: &lt;error name="KEY"&gt;&lt;title/&gt;&lt;text/&gt;&lt;/error&gt;.
    /// </summary>
    public static class BWError
    {
        public enum Code
        {
            OK = 0,
            INVALID_PASSWD,
            UNKNOWN_USER,
            CONNECTION_FAILED,
            SESSION_DIED,
            BAD_STATE,
            SYS_WEB_APP_SERVER_DOWN,
            SYS_WEB_APP_SERVER_UNREACHABLE,
            SYS_BAD_UPDATE_CHECKER_RESPONSE,
            CONTROLLER_SERVICE_FAILED,
            PREAUTH_BAD_MFA_CODE,
            PREAUTH_BAD_CREDENTIALS,
            HTTP_NOT_FOUND = -404
        }

        public static BWXmlConfig Config = BWXmlConfig.getConfig("Errors", false, null);

        internal static bool lookup(string kind, string key, ref string[] lr)
        {
            XmlNode n = XMLUtils.selectNodes(Config.DocElement, kind).FirstOrDefault(e => XMLUtils.getAttrVal(e, "name", null) == key);
            if (n == null) return false;
            XmlNode t = XMLUtils.selectNode(n, "title"), x = XMLUtils.selectNode(n, "text");
            if (t != null) lr[0] = XMLUtils.renormalizeXMLText(t.InnerText.Trim());
            if (x != null) lr[1] = XMLUtils.renormalizeXMLText(x.InnerText.Trim());
            return true;
        }

        /// <summary>
        /// Replaces the default title and text in lr with the configured ones of key; a url
        /// given with the error is added to the text.
        /// </summary>
        public static bool getErrorTitleAndText(string key, ref string[] lr, object url = null)
        {
            bool found = lookup("error", key, ref lr);
            if (url != null && url.ToString().Length > 0) lr[1] += "\n" + url;
            return found;
        }
    }

    public static class BWWarning
    {
        public static string getWarningText(string key)
        {
            string[] lr = { key, key };
            BWError.lookup("warning", key, ref lr);
            return lr[1];
        }

        public static string getWarningTitle(string key)
        {
            string[] lr = { key, key };
            BWError.lookup("warning", key, ref lr);
            return lr[0];
        }
    }
}
