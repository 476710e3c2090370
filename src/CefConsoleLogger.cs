/*
 * Copies browser console messages to the application debug log, and also to the debug file log
 * when the logcef start parameter is exactly "file". A message whose severity is not in the lookup
 * table is not logged at all.
 */
using BWSmartClientCore;
using CefSharp;
using System;
using System.Collections.Generic;

namespace JalnoVio
{
    public class CefConsoleLogger
    {
        /// <summary>
        /// log() checks a message's severity against these keys; a severity absent from the table
        /// is skipped.
        /// </summary>
        private static Dictionary<LogSeverity, LogLevel> _lvlDict = new Dictionary<LogSeverity, LogLevel>{
            {LogSeverity.Fatal, LogLevel.DebugFileLog},
            {LogSeverity.Error, LogLevel.DebugFileLog},
            {LogSeverity.Warning, LogLevel.ErrorLog},
            {LogSeverity.Info, LogLevel.Debug},
            {LogSeverity.Verbose, LogLevel.Debug},
            {LogSeverity.Default, LogLevel.Debug},
        };

        private static CefConsoleLogger _defaultLogger;

        public static CefConsoleLogger Default
        {
            get
            {
                if (_defaultLogger == null)
                {
                    _defaultLogger = new CefConsoleLogger();
                }
                return _defaultLogger;
            }
        }

        public void log(ConsoleMessageEventArgs ce)
        {
            LogLevel lvl;
            if (_lvlDict.TryGetValue(ce.Level, out lvl))
            {
                string msg = string.Format("\nCEF {0} [{1}:{2}]:\n{3}\n",
                    ce.Level.ToString().ToUpper(), ce.Source, ce.Line, ce.Message);
                BWLog.dbg(msg);
                string logcef = StartParams.getParam(StartParams.ParamKey.logcef, "");

                if ("file".Equals(logcef))
                    BWLog.dbgFileLog(msg, null);
            }
        }
    }
}
