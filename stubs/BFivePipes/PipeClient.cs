// Replacement of the BFivePipes pipe library (not available here): only the members this program uses.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BFivePipes
{
    /// <summary>
    /// Client end of the pipe to the controller service. Messages are lines in the format of
    /// <see cref="PipeMsg"/>; each line read is raised as OnServerMsg on a background thread.
    /// </summary>
    public class PipeClient : IDisposable
    {
        public delegate void pipeMsgDelegate(PipeMsg msg);

        public event pipeMsgDelegate OnServerMsg;

        readonly string _pipeName;
        readonly object _stateLock = new object();
        readonly object _writeLock = new object();
        NamedPipeClientStream _pipe;
        volatile StreamWriter _writer;
        Thread _reader;
        volatile bool _stopped;

        public PipeClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Connects to the pipe on this machine, waiting up to timeout milliseconds, and starts
        /// the reader thread. Returns false if no connection was made (timeout, error, stopped).
        /// </summary>
        public bool Start(int timeout)
        {
            NamedPipeClientStream pipe;
            lock (_stateLock)
            {
                if (_stopped || _pipe != null)
                    return false;
                pipe = _pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            }
            try
            {
                pipe.Connect(timeout);
                lock (_stateLock)
                {
                    if (_stopped)
                        return false;
                    _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    _reader = new Thread(() => readLoop(pipe)) { IsBackground = true, Name = "PipeClient " + _pipeName };
                    _reader.Start();
                }
                return true;
            }
            catch (Exception)
            {
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Writes the message as one line. Returns false if not connected or the write failed.
        /// </summary>
        public bool emit(PipeMsg msg)
        {
            StreamWriter w = _stopped ? null : _writer;
            if (w == null)
                return false;
            try
            {
                lock (_writeLock)
                    w.WriteLine(msg.ToLine());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the connection and waits briefly for the reader thread to end.
        /// </summary>
        public void Stop()
        {
            Stream pipe;
            Thread reader;
            lock (_stateLock)
            {
                _stopped = true;
                pipe = _pipe;
                reader = _reader;
                _writer = null;
            }
            try { pipe?.Dispose(); } catch (Exception) { }
            if (reader != null && reader != Thread.CurrentThread)
                reader.Join(2000);
        }

        public void Dispose()
        {
            Stop();
        }

        void readLoop(Stream pipe)
        {
            try
            {
                using (StreamReader sr = new StreamReader(pipe, new UTF8Encoding(false), false))
                {
                    string line;
                    while (!_stopped && (line = sr.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                            continue;
                        PipeMsg msg;
                        try { msg = PipeMsg.Parse(line); }
                        catch (FormatException ex) { Console.Error.WriteLine("PipeClient: " + ex.Message); continue; }
                        try { OnServerMsg?.Invoke(msg); }
                        catch (Exception ex) { Console.Error.WriteLine("PipeClient: message handler failed: " + ex); }
                    }
                }
            }
            catch (Exception)
            {
                // the pipe was closed by Stop or by the server
            }
        }
    }
}
