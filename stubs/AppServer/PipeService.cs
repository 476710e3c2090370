// Stand-in for the application server, the web front-end server and the controller service (not available here): started by start.sh and by the tests on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using BFivePipes;

namespace AppServer
{
    /// <summary>The controller service: each pipe client on a thread of its own, line messages of BFivePipes.PipeMsg.</summary>
    static class PipeService
    {
        static NamedPipeServerStream current;

        static PipeMsg State(PipeMsg.Code code, int state) => new PipeMsg(code, "", new KeyValuePair<string, string>("state", state.ToString()));

        public static void Close() { try { current?.Dispose(); } catch (Exception) { } }

        public static void Run(string name, WaitHandle stop, EventWaitHandle listening)
        {
            while (!stop.WaitOne(0))
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // The next instance listens while a client is served, so that a client coming
                    // as the last one leaves is taken, as by a pipe server with free instances.
                    pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    current = pipe;
                    listening.Set();
                    pipe.WaitForConnection();
                    Program.Log("pipe client connected");
                    new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    pipe?.Dispose();
                    if (stop.WaitOne(0)) return;
                    Program.Log("pipe error: " + ex.Message);
                    stop.WaitOne(500); // do not spin if the pipe cannot be created
                }
            }
        }

        static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
                try { Talk(pipe); }
                catch (Exception ex) { Program.Log("pipe error: " + ex.Message); }
            Program.Log("pipe client disconnected");
        }

        static void Talk(NamedPipeServerStream pipe)
        {
            var enc = new UTF8Encoding(false);
            var reader = new StreamReader(pipe, enc, false);
            var writer = new StreamWriter(pipe, enc) { NewLine = "\n" };
            writer.AutoFlush = true; // only now: before the client connected this throws under Mono
            Action<PipeMsg> send = m => { writer.WriteLine(m.ToLine()); Program.Log("pipe sent " + m); };

            send(new PipeMsg(PipeMsg.Code.CONTROLLER_LOOK_FOR_CONTROLLER_INFO, ""));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                PipeMsg msg;
                try { msg = PipeMsg.Parse(line); }
                catch (FormatException ex) { Program.Log("pipe bad message: " + ex.Message); continue; }
                Program.Log("pipe received " + msg);
                switch (msg.OpCode)
                {
                    case PipeMsg.Code.SERVER_CONTROLLER_INFO:
                        // The server starts only when the checkstartupfile it is given lies in one of the checkstartupdir folders.
                        string file = msg.Args.TryGetValue("checkstartupfile", out file) ? file : "";
                        string dirs = msg.Args.TryGetValue("checkstartupdir", out dirs) ? dirs : "";
                        bool found = file == "" || dirs.Split(';').Any(d => d != "" && File.Exists(Path.Combine(d, file)));
                        send(State(PipeMsg.Code.SERVER_CONTROLLER_APPSERVICESTATE, (int)PipeMsg.AppServiceState.RUNNING));
                        send(State(PipeMsg.Code.SERVER_CONTROLLER_APPSERVERSTATE, (int)(found ? PipeMsg.AppServerState.WEB_RUNNING : PipeMsg.AppServerState.FAILED)));
                        break;
                    case PipeMsg.Code.SERVICE_STOP_SERVER:
                        Program.Log("server stopped");
                        send(State(PipeMsg.Code.SERVER_CONTROLLER_APPSERVERSTATE, (int)PipeMsg.AppServerState.PROCESSING));
                        break;
                }
            }
        }
    }
}
