// Replacement of the BFivePipes pipe library (not available here): only the members this program uses.
using System;
using System.Collections.Generic;
using System.Text;

namespace BFivePipes
{
    /// <summary>
    /// A message between the client and the controller service. On the pipe every message is one
    /// line of UTF-8 text (no BOM) ended by "\n", in both directions:
    ///
    ///     OPCODE|TEXT|key1=value1|key2=value2|...
    ///
    /// OPCODE is the name of a <see cref="Code"/> value (e.g. SERVICE_STOP_SERVER), TEXT is the
    /// message text (always present, may be empty), then one field per argument in insertion order.
    /// TEXT, keys and values are escaped so that they never contain '|', '=', CR or LF:
    ///     \ -> \\     | -> \p     = -> \e     LF -> \n     CR -> \r
    /// Any other backslash sequence is an error. Examples:
    ///     SERVICE_STOP_SERVER|http://localhost:8080/
    ///     SERVER_CONTROLLER_APPSERVICESTATE||state=4
    /// States are sent as the int value of <see cref="AppServiceState"/> / <see cref="AppServerState"/>
    /// in the argument "state". Parse(m.ToLine()) gives back the same OpCode, Text and Args
    /// (null text or values become "").
    /// </summary>
    public class PipeMsg
    {
        public enum Code
        {
            CONTROLLER_LOOK_FOR_CONTROLLER_INFO = 1,
            SERVER_CONTROLLER_INFO = 2,
            SERVER_CONTROLLER_APPSERVICESTATE = 3,
            SERVER_CONTROLLER_APPSERVERSTATE = 4,
            SERVICE_STOP_SERVER = 5
        }

        public enum AppServiceState { UNKNOWN = 0, NOSERVICE = 1, INSTALL = 2, UPDATE = 3, RUNNING = 4, CONTROLLER_ISSUE = 5 }

        public enum AppServerState { PROCESSING = 0, WEB_RUNNING = 1, FAILED = 2 }

        public Code OpCode { get; private set; }
        public string Text { get; private set; }
        public Dictionary<string, string> Args { get; private set; }

        public PipeMsg(Code opCode, string text, params KeyValuePair<string, string>[] args)
        {
            OpCode = opCode;
            Text = text ?? "";
            Args = new Dictionary<string, string>();
            foreach (var kv in args ?? new KeyValuePair<string, string>[0])
                Args[kv.Key] = kv.Value ?? "";
        }

        public string ToLine()
        {
            StringBuilder sb = new StringBuilder(OpCode.ToString()).Append('|').Append(escape(Text));
            foreach (var kv in Args)
                sb.Append('|').Append(escape(kv.Key)).Append('=').Append(escape(kv.Value));
            return sb.ToString();
        }

        /// <summary>
        /// Throws FormatException if the line is not in the format above.
        /// </summary>
        public static PipeMsg Parse(string line)
        {
            string[] f = (line ?? "").Split('|');
            Code code;
            if (f.Length < 2 || !Enum.TryParse(f[0], out code) || !Enum.IsDefined(typeof(Code), f[0]))
                throw new FormatException("Bad pipe message: " + line);
            var args = new KeyValuePair<string, string>[f.Length - 2];
            for (int i = 2; i < f.Length; i++)
            {
                string[] kv = f[i].Split('=');
                if (kv.Length != 2)
                    throw new FormatException("Bad pipe message argument: " + f[i]);
                args[i - 2] = new KeyValuePair<string, string>(unescape(kv[0]), unescape(kv[1]));
            }
            return new PipeMsg(code, unescape(f[1]), args);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("PipeMsg ").Append(OpCode).Append(" \"").Append(Text).Append('"');
            foreach (var kv in Args)
                sb.Append(' ').Append(kv.Key).Append("=\"").Append(kv.Value).Append('"');
            return sb.ToString();
        }

        static string escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("=", "\\e").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string unescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (++i == s.Length)
                    throw new FormatException("Bad escape at end of: " + s);
                switch (s[i])
                {
                    case '\\': sb.Append('\\'); break;
                    case 'p': sb.Append('|'); break;
                    case 'e': sb.Append('='); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: throw new FormatException("Bad escape \\" + s[i] + " in: " + s);
                }
            }
            return sb.ToString();
        }
    }
}
