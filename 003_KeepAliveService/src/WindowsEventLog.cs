using System;
using System.Diagnostics;
using System.Web.Services.Protocols;

namespace KeepAliveService
{
    /// <summary>
    /// Windows Event Log
    /// </summary>
    public class WindowsEventLog : ILog
    {
        #region Properties
        /// <summary>
        /// Windows event log
        /// </summary>
        private EventLog Log { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor, creates a new Windows event log instance
        /// </summary>
        /// <param name="log">The windows event log</param>
        public WindowsEventLog(EventLog log)
        {
            this.Log = log;
        }
        #endregion

        #region Write methods
        public void Add(EventLogEntryType type, string message)
        {
            this.Log.WriteEntry(message, type);
        }

        /// <summary>
        /// Add a message to the event log
        /// </summary>
        /// <param name="args"></param>
        public void Add(EventLogEntryType type, string message, params object[] args)
        {
            // The message is a composite format string, so stray braces make String.Format throw
            // FormatException.
            this.Log.WriteEntry(String.Format(message, args), type);
        }

        /// <summary>
        /// Add an exception to the event log
        /// </summary>
        /// <param name="x"></param>
        public void Add(EventLogEntryType type, Exception x)
        {
            // SOAP faults carry the server's explanation in Detail. Its inner XML is appended, or
            // "none" when absent.
            if (x is SoapException)
            {
                SoapException soap = x as SoapException;
                string detail = (soap.Detail != null) ? soap.Detail.InnerXml : "none";
                this.Log.WriteEntry(soap.Message + "\r\nDetails: " + detail, type);
            }
            else if (x != null)
            {
                // Only the message is written, without stack trace or inner exceptions. A null
                // exception writes nothing.
                this.Log.WriteEntry(x.Message, type);
            }
        }
        #endregion
    }
}
