/*
 * One timestamped message with a severity level; Flow collects these per file and passes them to
 * DatabaseManager.
 */
using System;

namespace VelraNor
{
    public class LogEntry
    {
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; }
        public LogEntry.LogLevel Level { get; set; }
        public enum LogLevel
        {
            Success = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
        }

        public LogEntry(string message, LogLevel level = LogLevel.Info)
        {
            // Local time at construction, not the time the entry is stored.
            TimeStamp = DateTime.Now;
            Message = message;
            Level = level;
        }
    }
}
