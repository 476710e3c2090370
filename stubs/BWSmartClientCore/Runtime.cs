// Replacement of the BWSmartClientCore client library (not available here): runtime, logging and crypto.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BWSmartClientCore
{
    public static class BWRuntime
    {
        /// <summary>
        /// The start arguments as Environment.GetCommandLineArgs gives them, the program first.
        /// </summary>
        public static string[] getArguments()
        {
            return Environment.GetCommandLineArgs();
        }

        /// <summary>
        /// The "-key=value" arguments by their key, dash included.
        /// </summary>
        public static Dictionary<string, string> getArgDict()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string a in getArguments().Skip(1))
            {
                int i = a.IndexOf('=');
                if (a.StartsWith("-") && !a.StartsWith("--") && i > 1)
                    d[a.Substring(0, i)] = a.Substring(i + 1);
            }
            return d;
        }

        /// <summary>
        /// Hybrid mode is asked for with the start argument --hybrid.
        /// </summary>
        public static bool IsHybrid { get { return getArguments().Skip(1).Contains("--hybrid"); } }

        public static bool IsNetworkDeployed { get { return false; } }

        public static bool IsMag { get; set; }

        public static string CallingPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static string LogDir
        {
            get
            {
                string d = Path.Combine(BWXmlConfig.UserDir, "log");
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }

    public static class BWVars
    {
        /// <summary>
        /// Kept in the controller's global dictionary under "BaseUrl", where the login
        /// configuration puts its first host.
        /// </summary>
        public static string BaseUrl
        {
            get { return BWController._globalDict["BaseUrl"] as string; }
            set { BWController._globalDict["BaseUrl"] = value; }
        }
    }

    public static class BWVersion
    {
        static Version Version { get { return (Assembly.GetEntryAssembly() ?? typeof(BWVersion).Assembly).GetName().Version; } }

        public static string AppVersion { get { return string.Format("{0}.{1}", Version.Major, Version.Minor); } }

        public static string AppBuild { get { return string.Format("{0}.{1}", Version.Build, Version.Revision); } }
    }

    public enum LogLevel { Debug, ErrorLog, DebugFileLog }

    /// <summary>
    /// Writes client.log in BWRuntime.LogDir; debug lines go to the console too.
    /// </summary>
    public static class BWLog
    {
        static readonly object _lock = new object();

        public static string LogFile { get { return Path.Combine(BWRuntime.LogDir, "client.log"); } }

        static void write(string level, string msg, Exception x)
        {
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}{4}", DateTime.Now, level, msg,
                        x != null ? Environment.NewLine + x : string.Empty, Environment.NewLine));
                }
                catch (IOException) { }
            }
        }

        public static void dbg(string msg) { Console.WriteLine(msg); }

        public static void dbgFileLog(string msg, Exception x) { write("DEBUG", msg, x); }

        public static void error(string msg, Exception x) { write("ERROR", msg, x); }

        public static void fatalError(string msg, Exception x) { write("FATAL", msg, x); }
    }

    /// <summary>
    /// Values protected for the current user with DPAPI, as Base64 text.
    /// </summary>
    public class BWCrypt
    {
        public static BWCrypt Default = new BWCrypt();

        public string decrypt(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception x)
            {
                BWLog.error("Cannot decrypt a start argument", x);
                return string.Empty;
            }
        }
    }
}
