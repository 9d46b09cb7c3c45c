/*
 * Writes log lines to standard output. Each line has the local time in sortable ISO form, the
 * level, the message and, when an exception is given, its full text.
 */
using System;

namespace Melravia.PureAccess.ADPod.Common
{
    /// <summary>
    /// Writes each log line to the console with its time and level.
    /// </summary>
    public static class LogUtil
    {
        public static void Debug(string message, Exception ex = null)
        {
            Write("DEBUG", message, ex);
        }

        public static void Info(string message, Exception ex = null)
        {
            Write("INFO", message, ex);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        /// <summary>
        /// Debug, Info and Error all use this writer, and no level is filtered out, so Debug lines
        /// are always printed.
        /// </summary>
        private static void Write(string level, string message, Exception ex)
        {
            Console.WriteLine(DateTime.Now.ToString("s") + " " + level + " " + message + (ex == null ? "" : ": " + ex));
        }
    }
}
