using System;

namespace GALNONIX.Satmon.CoreLib
{
    public static partial class CoreLib
    {
        /// <summary>
        /// Formats a time as "yyyy-MM-dd HH:mm:ss", with ".fff" added when showMilliseconds is set.
        /// </summary>
        public static string TimeToString(DateTime t, bool showMilliseconds)
        {
            return t.ToString(showMilliseconds ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss");
        }
    }

    public enum LogEntryType
    {
        Warning,
        Error
    }

    /// <summary>
    /// The program log: one line per message on the standard error stream.
    /// </summary>
    public static class Log
    {
        public static void CreateLogMessage(string msg, LogEntryType t)
        {
            CreateLogMessage(null, msg, t);
        }

        public static void CreateLogMessage(object sender, string msg, LogEntryType t)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.UtcNow, t,
                sender == null ? string.Empty : sender.GetType().Name, msg);
        }
    }
}
