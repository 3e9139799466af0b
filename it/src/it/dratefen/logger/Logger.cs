using System;
using System.Collections.Generic;
using System.IO;

namespace it.dratefen.logger
{
    /// <summary>
    /// Several names share one level, so the level is written in upper case whatever name the
    /// caller used.
    /// </summary>
    public enum LogLevel
    {
        INFO,
        Info = INFO,
        ERROR,
        Error = ERROR,
        error = ERROR,
        WARN,
        DEBUG,
        EDEBUG,
        DIAG,
        DETAILED
    }

    public enum LogFilePosition
    {
        APPEND,
        Append = APPEND
    }

    /// <summary>
    /// Process-wide log kept in memory; ToFile writes what has been added so far.
    /// </summary>
    public class Logger
    {
        private static readonly List<string> entries = new List<string>();

        public static void Add(LogLevel level, string message)
        {
            Add(level, message, null);
        }

        public static void Add(LogLevel level, string message, Exception ex)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level.ToString().ToUpper(), message);
            if (ex != null)
                line += Environment.NewLine + ex;
            lock (entries)
                entries.Add(line);
        }

        /// <summary>
        /// Writes the whole log to file, replacing what it held.
        /// </summary>
        public static void ToFile(string file)
        {
            lock (entries)
                File.WriteAllLines(file, entries);
        }

        public static void ToFile(string file, LogFilePosition position)
        {
            lock (entries)
                File.AppendAllLines(file, entries);
        }
    }
}
