/*
 * Implements log4net's ILog as a stateless sink. Every logging method has an empty body and every
 * Is*Enabled property returns a constant, so one instance can be shared by any number of
 * categories and threads. Callers that test the flag before logging skip building the message
 * entirely. Callers that log unconditionally still evaluate their arguments, but nothing is
 * formatted, stored or written.
 */
using System;

using log4net;
using log4net.Core;

namespace Telvanex.Shared.Logging
{
    /// <summary>
    /// The logger for categories set to "none": it drops every message, and all levels report
    /// disabled so callers skip building messages.
    /// </summary>
    internal class EmptyLogger : ILog
    {
        /// <summary>
        /// Reading Logger throws NotSupportedException because no log4net ILogger stands behind
        /// this object, so code that needs the underlying ILogger must not be given an EmptyLogger.
        /// </summary>
        public ILogger Logger => throw new NotSupportedException();
        public bool IsDebugEnabled => false;
        public bool IsInfoEnabled => false;
        public bool IsWarnEnabled => false;
        public bool IsErrorEnabled => false;
        public bool IsFatalEnabled => false;

        /// <summary>
        /// The caller evaluates the message argument before the call, so an expensive expression
        /// still costs time even though it is dropped; guarding with IsDebugEnabled avoids that
        /// cost.
        /// </summary>
        public void Debug(object message) { }
        public void Debug(object message, Exception exception) { }
        /// <summary>
        /// The format overloads never call string.Format, so a malformed format string or a wrong
        /// argument count raises nothing here, unlike in ViewLogger, where such errors are caught
        /// and sent to the file logger.
        /// </summary>
        public void DebugFormat(string format, params object[] args) { }
        public void DebugFormat(string format, object arg0) { }
        public void DebugFormat(string format, object arg0, object arg1) { }
        public void DebugFormat(string format, object arg0, object arg1, object arg2) { }
        public void DebugFormat(IFormatProvider provider, string format, params object[] args) { }
        public void Info(object message) { }
        public void Info(object message, Exception exception) { }
        public void InfoFormat(string format, params object[] args) { }
        public void InfoFormat(string format, object arg0) { }
        public void InfoFormat(string format, object arg0, object arg1) { }
        public void InfoFormat(string format, object arg0, object arg1, object arg2) { }
        public void InfoFormat(IFormatProvider provider, string format, params object[] args) { }
        public void Warn(object message) { }
        public void Warn(object message, Exception exception) { }
        public void WarnFormat(string format, params object[] args) { }
        public void WarnFormat(string format, object arg0) { }
        public void WarnFormat(string format, object arg0, object arg1) { }
        public void WarnFormat(string format, object arg0, object arg1, object arg2) { }
        public void WarnFormat(IFormatProvider provider, string format, params object[] args) { }
        public void Error(object message) { }
        public void Error(object message, Exception exception) { }
        public void ErrorFormat(string format, params object[] args) { }
        public void ErrorFormat(string format, object arg0) { }
        public void ErrorFormat(string format, object arg0, object arg1) { }
        public void ErrorFormat(string format, object arg0, object arg1, object arg2) { }
        public void ErrorFormat(IFormatProvider provider, string format, params object[] args) { }
        public void Fatal(object message) { }
        public void Fatal(object message, Exception exception) { }
        public void FatalFormat(string format, params object[] args) { }
        public void FatalFormat(string format, object arg0) { }
        public void FatalFormat(string format, object arg0, object arg1) { }
        public void FatalFormat(string format, object arg0, object arg1, object arg2) { }
        public void FatalFormat(IFormatProvider provider, string format, params object[] args) { }
    }
}
