// Stand-in for the TMPropagator server, which this project cannot have: its log.
using System;
using System.Collections.Generic;
using GALNONIX.TMPropagator.Monitoring;

namespace GALNONIX.TMPropagator.StandInServer
{
    /// <summary>
    /// The server's log: each line goes to the console and into the list (newest first) that the
    /// server's monitoring data carries.
    /// </summary>
    public static class ServerLog
    {
        public const int MaxEntries = 100;

        private static readonly List<LogEntry> sEntries = new List<LogEntry>();

        public static void Add(string level, string source, string message)
        {
            DateTime now = DateTime.UtcNow;
            Console.WriteLine("{0:HH:mm:ss} {1}", now, message);
            lock (sEntries)
            {
                sEntries.Insert(0, new LogEntry { Time = now.ToString("yyyy-MM-dd HH:mm:ss"), Message = message, Level = level, Source = source });
                if (sEntries.Count > MaxEntries)
                    sEntries.RemoveAt(MaxEntries);
            }
        }

        public static List<LogEntry> Entries()
        {
            lock (sEntries)
                return new List<LogEntry>(sEntries);
        }
    }
}
