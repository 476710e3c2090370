// Stand-in for the BWClientConsole satellite tool (not available here): a window that shows the client log.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BWSmartClientCore;

namespace BWClientConsole
{
    /// <summary>
    /// The client console, opened by BWHotKeyHook.toggleTool: a window that follows the client
    /// log (BWLog.LogFile) from its last 64 KB on.
    /// </summary>
    public class BWClientConsole
    {
        public object open(object ctrl, string arg)
        {
            TextBox log = new TextBox
            {
                Name = "log", Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f)
            };
            Form f = new Form { Name = "BWClientConsole", Text = "Client-Konsole", ClientSize = new Size(720, 360) };
            long pos = -1;
            Timer t = new Timer { Interval = 500 };
            EventHandler read = (o, e) =>
            {
                // Under Mono a text box made or scrolled while another thread runs a window (the
                // splash at start) can hang; it is added and filled once such windows are gone.
                if (Application.OpenForms.Cast<Form>().Any(x => x.InvokeRequired)) return;
                if (log.Parent == null) f.Controls.Add(log);
                if (!File.Exists(BWLog.LogFile)) return;
                using (FileStream fs = new FileStream(BWLog.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (pos < 0 || pos > fs.Length) pos = Math.Max(0, fs.Length - 65536);
                    fs.Seek(pos, SeekOrigin.Begin);
                    string text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
                    pos = fs.Length;
                    if (text.Length > 0) log.AppendText(text);
                }
            };
            t.Tick += read;
            f.FormClosed += (o, e) => t.Dispose();
            t.Start();
            f.Show();
            read(null, EventArgs.Empty);
            return f;
        }
    }
}
