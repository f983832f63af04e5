using System;
using System.Diagnostics;

namespace KeepAliveService
{
    /// <summary>
    /// Log interface.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Add a message to the event log
        /// </summary>
        /// <param name="args"></param>
        void Add(EventLogEntryType type, string message);

        /// <summary>
        /// Add a message to the event log
        /// </summary>
        /// <param name="args"></param>
        void Add(EventLogEntryType type, string message, params object[] args);

        /// <summary>
        /// Add an exception to the event log
        /// </summary>
        /// <param name="x"></param>
        void Add(EventLogEntryType type, Exception x);
    }
}
