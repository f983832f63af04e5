using System;
using System.Diagnostics;
using System.Web.Services.Protocols;

namespace KeepAliveService
{
    /// <summary>
    /// Log used when running under the debugger; it writes nothing.
    /// </summary>
    public class VsDebugLog : ILog
    {
        #region Constructor
        /// <summary>
        /// Constructor, creates a new debug log instance
        /// </summary>
        public VsDebugLog()
        {
        }
        #endregion

        #region Write methods
        /// <summary>
        /// Every overload discards its input, so warnings and errors vanish when this log is used.
        /// </summary>
        public void Add(EventLogEntryType type, string message)
        {
        }

        /// <summary>
        /// Add a message to the log
        /// </summary>
        /// <param name="args"></param>
        public void Add(EventLogEntryType type, string message, params object[] args)
        {
        }

        /// <summary>
        /// Add an exception to the log
        /// </summary>
        /// <param name="x"></param>
        public void Add(EventLogEntryType type, Exception x)
        {
            // The SOAP detail is read but written nowhere, and other exceptions are ignored.
            if (x is SoapException)
            {
                SoapException soap = x as SoapException;
                string detail = (soap.Detail != null) ? soap.Detail.InnerXml : "none";
            }
        }
        #endregion
    }
}
