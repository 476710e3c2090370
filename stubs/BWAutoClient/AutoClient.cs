// Stand-in for the BWAutoClient satellite tool (not available here): plays command files against the controller and records commands to a file.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BWSmartClientCore;

namespace BWAutoClient
{
    /// <summary>
    /// Plays a command file, one command a line: "syscmd:name(args)" runs on the main window as a
    /// menu entry does, "login uri user password" logs in, any other line "cmd arg ..." is posted
    /// to the current session. Lines starting with # are skipped. Recording writes the commands
    /// of the menus and the toolbar to a file in the same form.
    /// </summary>
    public class BWAutoClient
    {
        public object startPlay(object ctrl, string file)
        {
            play((BWController)ctrl, file, false);
            return null;
        }

        /// <summary>
        /// Plays like startPlay and writes each command to the client log (the console shows it).
        /// </summary>
        public object startBatchPlay(object ctrl, string file)
        {
            play((BWController)ctrl, file, true);
            return null;
        }

        public object startRecord(object ctrl, string file)
        {
            BWRobot.Default.IsRecording = true;
            BWMenuElement.OnExecute += cmd => File.AppendAllText(file, cmd + Environment.NewLine);
            return null;
        }

        static void play(BWController c, string file, bool batch)
        {
            string[] lines = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            BWRobot.Default.IsPlaying = true;
            new Thread(() =>
            {
                try
                {
                    foreach (string l in lines)
                    {
                        if (batch) BWLog.dbgFileLog("Playback: " + l, null);
                        bool login = l.StartsWith("login ");
                        c.View.Invoke(new MethodInvoker(() => run(c, l)));
                        // The next command waits for this one: a login for its session, others
                        // for the session's requests to end.
                        Thread.Sleep(300);
                        for (int i = 0; i < 300 && (login ? c.CurrentSession == null : busy(c.CurrentSession)); i++)
                            Thread.Sleep(100);
                    }
                    BWRobot.Default.IsPlaying = false;
                    if (batch) BWLog.dbgFileLog("Playback done: " + file, null);
                    c.View.BeginInvoke(new MethodInvoker(c.UIController.setIdle));
                }
                catch (Exception x)
                {
                    // e.g. the window closed by the played commands
                    BWRobot.Default.IsPlaying = false;
                    BWLog.error("Playback of " + file + " ended", x);
                }
            }) { IsBackground = true, Name = "BWAutoClient" }.Start();
        }

        static bool busy(BWSession s)
        {
            return s != null && s.IsComActive;
        }

        static void run(BWController c, string line)
        {
            try
            {
                if (line.StartsWith("syscmd:", StringComparison.OrdinalIgnoreCase))
                {
                    new BWMenuElement { Cmd = line }.execute();
                    return;
                }
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w[0] == "login" && w.Length == 4)
                    c.scLogin(w[1], w[2], w[3], string.Empty, 0, 60000, false, "SmartClient", string.Empty, string.Empty, string.Empty, null);
                else if (c.CurrentSession != null)
                    c.CurrentSession.postCmd(w[0], w.Skip(1).ToArray());
                else
                    BWLog.error("Playback without session: " + line, null);
            }
            catch (Exception x)
            {
                BWLog.error("Playback of " + line + " failed", x);
            }
        }
    }
}
