/*
 * Implements log4net's ILog by turning each call into an entry on the static
 * LogViewerVM.LogEntries list. Every level method takes the same path: it turns the message into
 * text with ToString or string.Format, then passes it to AddEntry, or to AddEntryWithException
 * when an exception argument is given. The entry is added while holding the lock object supplied
 * at construction. Any exception thrown along that path is caught and sent to a static log4net
 * file logger instead. Loggers built with the same lock object serialize their additions against
 * each other, while loggers with different lock objects do not.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using log4net;
using log4net.Core;

namespace Telvanex.Shared.Logging
{
    /// <summary>
    /// Logs to the on-screen list only; unlike UniversalLogger, nothing it receives is written to a
    /// file.
    /// </summary>
    internal class ViewLogger : ILog
    {
        /// <summary>
        /// This file logger is used only when adding to the list fails, and it records that failure
        /// under ViewLogger's own name rather than the caller's.
        /// </summary>
        private static readonly ILog FileLogger = LogManager.GetLogger(typeof(ViewLogger));
        /// <summary>
        /// Callers that share this object also take turns with other loggers adding to the same
        /// list.
        /// </summary>
        private readonly object _Lock;
        /// <summary>
        /// The category text placed between the level and the message in each entry, taken either
        /// from a type's full name or from a given string.
        /// </summary>
        private readonly string Name;
        /// <summary>
        /// Only the ILog members are implemented, so no underlying log4net ILogger exists to
        /// return.
        /// </summary>
        public ILogger Logger => throw new NotSupportedException();
        /// <summary>
        /// Always true, so callers never skip building a message before it is sent to the list.
        /// </summary>
        public bool IsDebugEnabled { get; } = true;
        /// <summary>
        /// Like IsDebugEnabled, the remaining level flags are fixed at true, so no level can be
        /// filtered out through this logger.
        /// </summary>
        public bool IsInfoEnabled { get; } = true;
        public bool IsWarnEnabled { get; } = true;
        public bool IsErrorEnabled { get; } = true;
        public bool IsFatalEnabled { get; } = true;

        /// <summary>
        /// Type.FullName includes the '+' of a nested type and the arguments of a generic type. A
        /// null lock object makes each later lock statement throw ArgumentNullException, which
        /// every level method catches and forwards to the file logger, so nothing reaches the list.
        /// </summary>
        public ViewLogger(Type type, object _lock)
        {
            Name = type.FullName;
            _Lock = _lock;
        }

        /// <summary>
        /// Takes the category text directly, for loggers not tied to a type; a null name produces
        /// entries such as "INFO  - message", with two spaces.
        /// </summary>
        public ViewLogger(String name, object _lock)
        {
            Name = name;
            _Lock = _lock;
        }

        /// <summary>
        /// Entries are formatted as "LEVEL Name - message"; a null message yields "LEVEL Name - ".
        /// </summary>
        private void AddEntry(string level, string message)
        {
            // LogEntries is static and shared across all loggers, so additions are serialized
            // under the lock.
            lock (_Lock) LogViewerVM.LogEntries.Add(new LogEntry()
            {
                DateTime = DateTime.Now,
                Message = level + " " + Name + " - " + message
            });
        }

        /// <summary>
        /// The exception text goes into a collapsible child entry; a null exception leaves that
        /// entry's text empty.
        /// </summary>
        private void AddEntryWithException(string level, string message, Exception exception)
        {
            // The collapsible form is chosen only by which overload was called, so a call with a
            // null exception still gets a parent entry and an empty child entry.
            lock (_Lock) LogViewerVM.LogEntries.Add(new CollapsibleLogEntry()
            {
                DateTime = DateTime.Now,
                Message = level + " " + Name + " - " + message,
                Contents = [new LogEntry() {
                        // DateTime.Now is read a second time here, so the child's timestamp can be
                        // slightly later than its parent's.
                        DateTime = DateTime.Now,
                        Message = exception?.ToString() }]
            });
        }

        public void Debug(object message)
        {
            // Any failure is caught so a broken log call never disrupts the caller; it is recorded
            // only through the file logger.
            try
            {
                // A null message becomes null here and then an empty tail in AddEntry; a message
                // object whose ToString throws is caught below.
                AddEntry("DEBUG", message?.ToString());
            }
            catch (Exception e)
            {
                // The caught exception's own message becomes the file log text, with the exception
                // attached so its stack trace is kept; this catch has no try of its own, so an
                // exception from FileLogger.Error leaves the method.
                FileLogger.Error(e.Message, e);
            }
        }
        public void Debug(object message, Exception exception)
        {
            try
            {
                AddEntryWithException("DEBUG", message?.ToString(), exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// For example, DebugFormat("Moved {0} of {1}", 3, 5) adds the entry "DEBUG Name - Moved 3
        /// of 5", where Name is the category given to the constructor.
        /// </summary>
        public void DebugFormat(string format, params object[] args)
        {
            try
            {
                // A format string whose placeholders exceed the supplied arguments throws
                // FormatException, which is caught below.
                AddEntry("DEBUG", string.Format(format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// A null format string makes string.Format throw ArgumentNullException, which is caught
        /// below in the same way as a FormatException.
        /// </summary>
        public void DebugFormat(string format, object arg0)
        {
            try
            {
                AddEntry("DEBUG", string.Format(format, arg0));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// The fixed-count overloads take the same path as the params overload; they only spare the
        /// caller an array allocation.
        /// </summary>
        public void DebugFormat(string format, object arg0, object arg1)
        {
            try
            {
                AddEntry("DEBUG", string.Format(format, arg0, arg1));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        {
            try
            {
                AddEntry("DEBUG", string.Format(format, arg0, arg1, arg2));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void DebugFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                // The provider decides culture-specific formatting of numbers and dates in the
                // message.
                AddEntry("DEBUG", string.Format(provider, format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// The Info, Warn, Error and Fatal groups below repeat the Debug group overload for
        /// overload, differing only in the level text written before the name.
        /// </summary>
        public void Info(object message)
        {
            try
            {
                // Info("Stage homed") from a logger named "Stage" adds the entry "INFO Stage -
                // Stage homed".
                AddEntry("INFO", message?.ToString());
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void Info(object message, Exception exception)
        {
            try
            {
                AddEntryWithException("INFO", message?.ToString(), exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void InfoFormat(string format, params object[] args)
        {
            try
            {
                AddEntry("INFO", string.Format(format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void InfoFormat(string format, object arg0)
        {
            try
            {
                AddEntry("INFO", string.Format(format, arg0));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void InfoFormat(string format, object arg0, object arg1)
        {
            try
            {
                AddEntry("INFO", string.Format(format, arg0, arg1));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            try
            {
                AddEntry("INFO", string.Format(format, arg0, arg1, arg2));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                AddEntry("INFO", string.Format(provider, format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// The level is only a prefix inside the message text; the entry itself carries no separate
        /// severity field.
        /// </summary>
        public void Warn(object message)
        {
            try
            {
                AddEntry("WARN", message?.ToString());
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void Warn(object message, Exception exception)
        {
            try
            {
                // As in Debug, the message and the exception are split into two entries: the
                // parent shows the message and the child holds exception.ToString(), which
                // includes the stack trace.
                AddEntryWithException("WARN", message?.ToString(), exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void WarnFormat(string format, params object[] args)
        {
            try
            {
                AddEntry("WARN", string.Format(format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void WarnFormat(string format, object arg0)
        {
            try
            {
                AddEntry("WARN", string.Format(format, arg0));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void WarnFormat(string format, object arg0, object arg1)
        {
            try
            {
                AddEntry("WARN", string.Format(format, arg0, arg1));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        {
            try
            {
                AddEntry("WARN", string.Format(format, arg0, arg1, arg2));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void WarnFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                AddEntry("WARN", string.Format(provider, format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Error("Stage timeout") adds "ERROR Name - Stage timeout" to the list only; the file
        /// logger below receives nothing from this call unless adding the entry fails.
        /// </summary>
        public void Error(object message)
        {
            try
            {
                AddEntry("ERROR", message?.ToString());
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void Error(object message, Exception exception)
        {
            try
            {
                AddEntryWithException("ERROR", message?.ToString(), exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void ErrorFormat(string format, params object[] args)
        {
            try
            {
                // An args array shorter than the highest placeholder index makes string.Format
                // throw, so the error entry is lost and only the FormatException reaches the file
                // logger.
                AddEntry("ERROR", string.Format(format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void ErrorFormat(string format, object arg0)
        {
            try
            {
                AddEntry("ERROR", string.Format(format, arg0));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void ErrorFormat(string format, object arg0, object arg1)
        {
            try
            {
                AddEntry("ERROR", string.Format(format, arg0, arg1));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        {
            try
            {
                AddEntry("ERROR", string.Format(format, arg0, arg1, arg2));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                AddEntry("ERROR", string.Format(provider, format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// FATAL entries are handled exactly like the other levels; this logger does not stop,
        /// flush or otherwise react to severity.
        /// </summary>
        public void Fatal(object message)
        {
            try
            {
                AddEntry("FATAL", message?.ToString());
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void Fatal(object message, Exception exception)
        {
            try
            {
                // A Fatal call with an exception produces the same collapsible parent and child
                // pair as the other levels.
                AddEntryWithException("FATAL", message?.ToString(), exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void FatalFormat(string format, params object[] args)
        {
            try
            {
                AddEntry("FATAL", string.Format(format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void FatalFormat(string format, object arg0)
        {
            try
            {
                AddEntry("FATAL", string.Format(format, arg0));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void FatalFormat(string format, object arg0, object arg1)
        {
            try
            {
                AddEntry("FATAL", string.Format(format, arg0, arg1));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        {
            try
            {
                AddEntry("FATAL", string.Format(format, arg0, arg1, arg2));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                // With CultureInfo.InvariantCulture as the provider, FatalFormat(provider, "{0}",
                // 1.5) writes "1.5" in any culture, whereas the overloads without a provider use
                // the current culture.
                AddEntry("FATAL", string.Format(provider, format, args));
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
    }
}
