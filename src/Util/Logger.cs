using System.Diagnostics;

namespace LoginTC.Util.Logger {
    public enum SeverityLevel {
        Information,
        Warning
    }

    public abstract class Logger {
        public abstract void Log(string message, SeverityLevel severityLevel);
    }

    /// <summary>
    /// Writes each message to the event log under one source, with the entry type of its severity.
    /// </summary>
    public class EventLogLogger : Logger {

        private string source;

        public EventLogLogger(string source) {
            this.source = source;
        }

        public override void Log(string message, SeverityLevel severityLevel) {
            EventLogEntryType entryType = severityLevel == SeverityLevel.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
            EventLog.WriteEntry(this.source, message, entryType);
        }
    }
}
