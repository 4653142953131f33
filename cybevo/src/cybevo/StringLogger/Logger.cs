/*
 * Static logger that keeps every accepted message in memory, echoes it to the console and appends
 * it to a per-user file next to the executable. It also tracks the most severe level seen, which
 * HighestLevel maps to a message box icon. Lower enum values mean more severe levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace cybevo.StringLogger
{
    public enum LogLevelFilter
    {
        FATAL = 0,
        ERROR = 25,
        WARNING = 50,
        INFO = 75,
        DEBUG = 100,
        OFF = 200
    }
}

namespace cybevo.StringLogger
{
    using System.Text;

    public static class Logger
    {
        static readonly string logfile = Application.ExecutablePath+"."+Environment.UserName+".log";

        static List<string> log = new List<string>();
        /// <summary>
        /// Logging starts as OFF, so nothing is recorded until Filter is set to another level.
        /// </summary>
        static int LogLevel = (int)LogLevelFilter.OFF;
        static int highestlevel = (int)LogLevelFilter.OFF;
        private static void Log(LogLevelFilter level, string format, params object[] arg)
        {
            // A message passes when its value is at most the filter: with the filter at WARNING
            // (50), Info (75) is dropped and Error (25) kept.
            if (LogLevel < (int)level || LogLevel == (int)LogLevelFilter.OFF) return;
            lock (log)
            {
                // Keeps the smallest numeric level seen, i.e. the most severe one.
                if (highestlevel > (int)level) highestlevel = (int)level;
                string logline = String.Format(format, arg);
                log.Add(logline);
                // Only console and file lines get the 'Updater ' prefix; the in-memory copy stays
                // plain.
                logline = "Updater " + logline;
                Console.WriteLine(logline);
                try
                {
                    // The file is opened in append mode and closed for each message; write errors
                    // are swallowed so that logging never throws.
                    StreamWriter sw = new StreamWriter(logfile, true);
                    sw.WriteLine(logline);
                    sw.Close();
                }
                catch (Exception) { }
            }
        }

        public static void Debug(string format, params object[] arg)
        {
            Log(LogLevelFilter.DEBUG, format, arg);
        }

        public static void Info(string format, params object[] arg)
        {
            Log(LogLevelFilter.INFO, format, arg);
        }

        public static void Warning(string format, params object[] arg)
        {
            Log(LogLevelFilter.WARNING, format, arg);
        }

        public static void Error(string format, params object[] arg)
        {
            Log(LogLevelFilter.ERROR, format, arg);
        }

        public static void Fatal(string format, params object[] arg)
        {
            Log(LogLevelFilter.FATAL, format, arg);
        }

        public static LogLevelFilter Filter
        {
            get { return (LogLevelFilter)LogLevel; }
            set { LogLevel = (int)value; }
        }

        public static bool HaveLog
        { get { return log.Count > 0; } }

        public static string GetString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                log.ForEach((string line) => { sb.Append(line).Append(Environment.NewLine); });
                return sb.ToString();
            }
        }

        /// <summary>
        /// Stays None until a message at INFO or above has been accepted.
        /// </summary>
        public static MessageBoxIcon HighestLevel
        {
            get
            {
                switch ((LogLevelFilter)highestlevel)
                {
                    case LogLevelFilter.OFF: return MessageBoxIcon.None;
                    case LogLevelFilter.DEBUG: return MessageBoxIcon.None;
                    case LogLevelFilter.INFO: return MessageBoxIcon.Information;
                    case LogLevelFilter.WARNING: return MessageBoxIcon.Warning;
                    case LogLevelFilter.ERROR: return MessageBoxIcon.Error;
                    case LogLevelFilter.FATAL: return MessageBoxIcon.Error;
                }
                return MessageBoxIcon.None;
            }
        }
    }

}
