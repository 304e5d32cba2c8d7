/*
 * Mirrors each log call to two outputs: an entry appended to the static LogViewerVM.LogEntries
 * list shown on screen, and a log4net logger looked up under the same name for file output. Every
 * public ILog method first builds the on-screen text, through AddEntry for plain or formatted
 * messages or AddEntryWithException for calls that carry an exception. It then forwards the
 * original arguments to the matching FileLogger method. Both steps sit in one try block whose
 * catch writes any failure to FileLogger at Error level. Instances given the same lock object take
 * turns adding to the shared list.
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
    /// Writes every message both to the shared on-screen log list and to a log4net file logger with
    /// the same name, so the two outputs carry the same logger name.
    /// </summary>
    internal class UniversalLogger : ILog
    {
        /// <summary>
        /// Lock object supplied by the caller; loggers that are given the same object take turns
        /// adding to the shared list.
        /// </summary>
        private readonly object _Lock;
        /// <summary>
        /// Prefix placed after the level in every on-screen message; with the Type constructor it
        /// is the type's full name, so a logger for App.Worker writes "INFO App.Worker - started".
        /// </summary>
        private readonly string Name;
        /// <summary>
        /// Only the ILog members are implemented here, so there is no underlying log4net ILogger to
        /// hand out.
        /// </summary>
        public ILogger Logger => throw new NotSupportedException();
        /// <summary>
        /// Resolved once in the constructor and reused by every call; log4net returns the same
        /// logger for the same name, so two UniversalLogger instances built with one name write
        /// through one file logger even when their lock objects differ.
        /// </summary>
        private readonly ILog FileLogger;
        /// <summary>
        /// Always true, so callers never skip a message; any level filtering happens inside log4net
        /// for the file output only.
        /// </summary>
        public bool IsDebugEnabled { get; } = true;
        public bool IsInfoEnabled { get; } = true;
        public bool IsWarnEnabled { get; } = true;
        public bool IsErrorEnabled { get; } = true;
        public bool IsFatalEnabled { get; } = true;

        /// <summary>
        /// A null type fails on the first line with NullReferenceException before any field is set;
        /// the constructors, unlike the logging methods, have no try block.
        /// </summary>
        public UniversalLogger(Type type, object _lock)
        {
            Name = type.FullName;
            // The lock object is stored without a check; if it is null, every lock statement in
            // AddEntry and AddEntryWithException throws ArgumentNullException, which the public
            // methods catch, so nothing reaches the on-screen list and only the error reaches the
            // file.
            _Lock = _lock;
            // The file logger is looked up by the type's full name, which keeps the file output
            // under the same name as the on-screen entries.
            FileLogger = LogManager.GetLogger(type.FullName);
        }

        /// <summary>
        /// Lets the caller choose a name not tied to a type; the same string becomes the on-screen
        /// prefix and the key passed to LogManager.GetLogger.
        /// </summary>
        public UniversalLogger(String name, object _lock)
        {
            Name = name;
            _Lock = _lock;
            FileLogger = LogManager.GetLogger(name);
        }

        /// <summary>
        /// Each entry is formatted as "LEVEL Name - message"; a null message yields "LEVEL Name - "
        /// with nothing after the dash.
        /// </summary>
        private void AddEntry(string level, string message)
        {
            // LogEntries is a static shared collection, so every addition goes under the lock to
            // stop concurrent callers corrupting it.
            lock (_Lock) LogViewerVM.LogEntries.Add(new LogEntry()
            {
                DateTime = DateTime.Now,
                Message = level + " " + Name + " - " + message
            });
        }

        /// <summary>
        /// The exception text goes into a child entry, so the top-level line stays short and the
        /// stack trace appears only when the entry is expanded.
        /// </summary>
        private void AddEntryWithException(string level, string message, Exception exception)
        {
            // Builds a two-level entry: the parent carries level, name and message as AddEntry
            // does, and the single child carries the exception's ToString text, which includes its
            // type, message and stack trace. Parent and child each read DateTime.Now separately,
            // so their times can differ slightly.
            lock (_Lock) LogViewerVM.LogEntries.Add(new CollapsibleLogEntry()
            {
                DateTime = DateTime.Now,
                Message = level + " " + Name + " - " + message,
                Contents = [new LogEntry() {
                    // A null exception leaves the child entry's text empty while the top-level
                    // entry is still added.
                    DateTime = DateTime.Now,
                    Message = exception?.ToString() }]
            });
        }

        /// <summary>
        /// Both writes share one try block, so if the on-screen entry succeeds but FileLogger.Debug
        /// throws, the entry stays in the list and the file receives the error in place of the
        /// message.
        /// </summary>
        public void Debug(object message)
        {
            // Failures here, such as a bad format string, are caught so logging never throws back
            // into the caller.
            try
            {
                // The on-screen entry is added first; if it throws, the file write on the next
                // line is skipped and only the error is logged.
                AddEntry("DEBUG", message?.ToString());
                // log4net gets the original object rather than the string built above, so its own
                // rendering, not the ToString call here, decides the file text, and a null message
                // is passed on as null.
                FileLogger.Debug(message);
            }
            catch (Exception e)
            {
                // The logging failure itself is written to the file logger only, so it never tries
                // the on-screen list again.
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// With an exception, the on-screen side splits the text over a parent and a child entry,
        /// while the file logger receives the message and the Exception object together in one
        /// call.
        /// </summary>
        public void Debug(object message, Exception exception)
        {
            try
            {
                AddEntryWithException("DEBUG", message?.ToString(), exception);
                FileLogger.Debug(message, exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// The on-screen text is formatted here, but FileLogger.DebugFormat receives the raw format
        /// and arguments and formats them itself; a null format or a null args array throws
        /// ArgumentNullException at string.Format, so neither output gets the message.
        /// </summary>
        public void DebugFormat(string format, params object[] args)
        {
            try
            {
                // string.Format throws FormatException when a placeholder index exceeds the
                // supplied arguments, and the catch block handles that.
                AddEntry("DEBUG", string.Format(format, args));
                FileLogger.DebugFormat(format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// Here arg0 is a single object even when it is an array: with arg0 = new[] {1, 2}, "{0}"
        /// shows "System.Int32[]" and "{1}" throws FormatException, which the catch logs.
        /// </summary>
        public void DebugFormat(string format, object arg0)
        {
            try
            {
                AddEntry("DEBUG", string.Format(format, arg0));
                FileLogger.DebugFormat(format, arg0);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// Two-argument form: DebugFormat("{0}/{1}", 3, 4) adds "DEBUG Name - 3/4" on screen and
        /// passes "{0}/{1}", 3 and 4 unchanged to the file logger.
        /// </summary>
        public void DebugFormat(string format, object arg0, object arg1)
        {
            try
            {
                AddEntry("DEBUG", string.Format(format, arg0, arg1));
                FileLogger.DebugFormat(format, arg0, arg1);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// Three-argument form; a format that uses only {0} and {1} still succeeds because
        /// string.Format ignores extra arguments, while a "{3}" placeholder throws FormatException.
        /// </summary>
        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        {
            try
            {
                AddEntry("DEBUG", string.Format(format, arg0, arg1, arg2));
                FileLogger.DebugFormat(format, arg0, arg1, arg2);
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
                // The provider controls culture-sensitive formatting, so a value such as 1.5 shows
                // as "1,5" under a German provider.
                AddEntry("DEBUG", string.Format(provider, format, args));
                // The same provider goes to the file logger, so both outputs format numbers and
                // dates under one culture.
                FileLogger.DebugFormat(provider, format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Same flow as Debug(object) at the INFO level; a failure in either write is still
        /// recorded by the catch at Error, not Info.
        /// </summary>
        public void Info(object message)
        {
            try
            {
                AddEntry("INFO", message?.ToString());
                FileLogger.Info(message);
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
                FileLogger.Info(message, exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// Each INFO format overload adds a plain entry through AddEntry, never a collapsible one,
        /// even when an argument is an Exception; that exception then appears only as its ToString
        /// text inside the message.
        /// </summary>
        public void InfoFormat(string format, params object[] args)
        {
            try
            {
                AddEntry("INFO", string.Format(format, args));
                FileLogger.InfoFormat(format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// InfoFormat("{0} {1}", 3) binds to this overload and throws FormatException in
        /// string.Format, so the file write is skipped and only the error is logged.
        /// </summary>
        public void InfoFormat(string format, object arg0)
        {
            try
            {
                AddEntry("INFO", string.Format(format, arg0));
                FileLogger.InfoFormat(format, arg0);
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
                FileLogger.InfoFormat(format, arg0, arg1);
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
                FileLogger.InfoFormat(format, arg0, arg1, arg2);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// A null provider is accepted by string.Format, which then formats with the current
        /// culture.
        /// </summary>
        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                AddEntry("INFO", string.Format(provider, format, args));
                FileLogger.InfoFormat(provider, format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// No level check is made before the on-screen entry is added, so a WARN line appears on
        /// screen even when log4net's configuration drops it from the file.
        /// </summary>
        public void Warn(object message)
        {
            try
            {
                AddEntry("WARN", message?.ToString());
                FileLogger.Warn(message);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// The exception reaches the file logger as an object, so log4net writes it with its own
        /// layout, while the screen copy is the fixed ToString text built in AddEntryWithException.
        /// </summary>
        public void Warn(object message, Exception exception)
        {
            try
            {
                AddEntryWithException("WARN", message?.ToString(), exception);
                FileLogger.Warn(message, exception);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// An explicit object[] passed as the only argument binds here and is spread over the
        /// placeholders: WarnFormat("{0}-{1}", new object[] {"a", "b"}) shows "WARN Name - a-b".
        /// </summary>
        public void WarnFormat(string format, params object[] args)
        {
            try
            {
                AddEntry("WARN", string.Format(format, args));
                FileLogger.WarnFormat(format, args);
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
                FileLogger.WarnFormat(format, arg0);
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
                FileLogger.WarnFormat(format, arg0, arg1);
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
                FileLogger.WarnFormat(format, arg0, arg1, arg2);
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
                FileLogger.WarnFormat(provider, format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// For ERROR the catch writes at the same level as the call, so the file shows an Error
        /// record either way, but on failure it carries the failure's message and exception instead
        /// of the caller's.
        /// </summary>
        public void Error(object message)
        {
            try
            {
                AddEntry("ERROR", message?.ToString());
                FileLogger.Error(message);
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
                FileLogger.Error(message, exception);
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
                AddEntry("ERROR", string.Format(format, args));
                FileLogger.ErrorFormat(format, args);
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
                FileLogger.ErrorFormat(format, arg0);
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
                FileLogger.ErrorFormat(format, arg0, arg1);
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
                FileLogger.ErrorFormat(format, arg0, arg1, arg2);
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
                FileLogger.ErrorFormat(provider, format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// A failure here is recorded by the catch at Error, one level below the Fatal the caller
        /// asked for.
        /// </summary>
        public void Fatal(object message)
        {
            try
            {
                AddEntry("FATAL", message?.ToString());
                FileLogger.Fatal(message);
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
                // The message's ToString runs before the lock is taken, but the exception's
                // ToString runs while the lock is held, since it is evaluated inside the entry
                // initializer.
                AddEntryWithException("FATAL", message?.ToString(), exception);
                FileLogger.Fatal(message, exception);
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
                FileLogger.FatalFormat(format, args);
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
                FileLogger.FatalFormat(format, arg0);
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
                FileLogger.FatalFormat(format, arg0, arg1);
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
                FileLogger.FatalFormat(format, arg0, arg1, arg2);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// Provider, format and args reach both outputs, but a failure in string.Format stops
        /// before FileLogger.FatalFormat, so a bad format leaves no Fatal record at all, only the
        /// Error written by the catch.
        /// </summary>
        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {
            try
            {
                AddEntry("FATAL", string.Format(provider, format, args));
                FileLogger.FatalFormat(provider, format, args);
            }
            catch (Exception e)
            {
                FileLogger.Error(e.Message, e);
            }
        }
    }
}
