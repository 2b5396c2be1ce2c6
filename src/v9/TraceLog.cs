using System;
using System.Collections.Generic;
using System.Text;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// The possible message severity and tracing levels.
    /// </summary>
    public enum TraceLevel
    {
        /// <summary>
        /// Lower values are more severe. A message is kept when its level is at or below the
        /// configured TracingLevel, so Debug (5) is kept only when the configured level is Debug.
        /// </summary>
        Error = 0,
        Warning = 1,
        Status = 2,
        Detail = 3,
        Verbose = 4,
        Debug = 5
    }

    /// <summary>
    /// Simple log providing basic buffering and tracing capabilities.
    /// </summary>
    public class TraceLog
    {
        #region Private variables

        /// <summary>
        /// Messages are buffered in memory only, and the list grows until Clear is called.
        /// </summary>
        private List<string> _logs;

        #endregion Private variables

        #region Constructor

        /// <summary>
        /// Create a new trace log.
        /// </summary>
        public TraceLog()
        {
            this._logs = new List<string>();
        }

        #endregion Constructor

        #region Public instance methods

        /// <summary>
        /// Clear the log.
        /// </summary>
        public void Clear()
        {
            this._logs.Clear();
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="indent">how many space to indent the message</param>
        /// <param name="msg">the message to log</param>
        public void TraceMessage(TraceLevel level, int indent, String msg)
        {
            // The configured level is read from QBConnectorSettings.Current on every call.
            // Example: with TracingLevel set to Status, Detail, Verbose and Debug messages are
            // dropped.
            if (level > LorlaVel.POSConnector.Core.QBConnectorSettings.Current.TracingLevel)
            {
                return;
            }
            StringBuilder buf = new StringBuilder();
            // A zero or negative indent adds no spaces. Example: Warning with indent 2 and msg "x"
            // is stored as "  Warning: x".
            if (indent > 0)
            {
                buf.Append(' ', indent);
            }
            buf.AppendFormat("{0}: {1}", level, msg);
            this._logs.Add(buf.ToString());
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="msg">the message to log</param>
        public void TraceMessage(TraceLevel level, String msg)
        {
            this.TraceMessage(level, 0, msg);
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="indent">how many space to indent the message</param>
        /// <param name="format">the format string of message to log</param>
        /// <param name="arg0">the argument for the format string</param>
        public void TraceMessage(TraceLevel level, int indent, String format, Object arg0)
        {
            // The level is checked before String.Format, so dropped messages never pay for
            // formatting. The overload called next repeats the check.
            if (level > LorlaVel.POSConnector.Core.QBConnectorSettings.Current.TracingLevel)
            {
                return;
            }
            String msg = String.Format(format, arg0);
            this.TraceMessage(level, indent, msg);
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="format">the format string of message to log</param>
        /// <param name="arg0">the argument for the format string</param>
        public void TraceMessage(TraceLevel level, String format, Object arg0)
        {
            this.TraceMessage(level, 0, format, arg0);
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="indent">how many space to indent the message</param>
        /// <param name="format">the format string of message to log</param>
        /// <param name="arg0">the first argument for the format string</param>
        /// <param name="arg1">the second argument for the format string</param>
        public void TraceMessage(TraceLevel level, int indent, String format, Object arg0, Object arg1)
        {
            // This is the same early check as above, made before formatting with two arguments.
            if (level > LorlaVel.POSConnector.Core.QBConnectorSettings.Current.TracingLevel)
            {
                return;
            }
            String msg = String.Format(format, arg0, arg1);
            this.TraceMessage(level, indent, msg);
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="format">the format string of message to log</param>
        /// <param name="arg0">the first argument for the format string</param>
        /// <param name="arg1">the second argument for the format string</param>
        public void TraceMessage(TraceLevel level, String format, Object arg0, Object arg1)
        {
            this.TraceMessage(level, 0, format, arg0, arg1);
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="indent">how many space to indent the message</param>
        /// <param name="format">the format string of message to log</param>
        /// <param name="args">the arguments for the format string</param>
        public void TraceMessage(TraceLevel level, int indent, String format, params object[] args)
        {
            // args is passed as the format array, so placeholders refer to its elements in order.
            if (level > LorlaVel.POSConnector.Core.QBConnectorSettings.Current.TracingLevel)
            {
                return;
            }
            String msg = String.Format(format, args);
            this.TraceMessage(level, indent, msg);
        }

        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="level">the severity level of the message</param>
        /// <param name="format">the format string of message to log</param>
        /// <param name="args">the arguments for the format string</param>
        public void TraceMessage(TraceLevel level, String format, params object[] args)
        {
            this.TraceMessage(level, 0, format, args);
        }

        /// <summary>
        /// Return all the buffered log messages as String list.
        /// </summary>
        public ICollection<string> GetLogs()
        {
            // This returns the internal list itself, not a copy. Later messages show up in it, and
            // Clear empties it.
            return this._logs;
        }

        #endregion Public instance methods
    }
}
