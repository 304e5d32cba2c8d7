using System;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// A status message caused by an exception; the text is shown, the exception is kept for the
    /// details.
    /// </summary>
    public class StatusError : StatusMessage
    {
        public StatusError(MessageType messageType, string text, Exception exception,
            bool isActionRequired = false, params StatusAction[] statusActions)
            : base(messageType, text, isActionRequired, statusActions)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public static StatusError RuntimeError(string component, Exception ex) =>
            new(MessageType.Error, $"{component}: {ex.Message}", ex);

        public static StatusError ConfigurationError(string device, Exception ex) =>
            new(MessageType.Warning, $"Configuration of {device} failed: {ex.Message}", ex);

        public static StatusError SaveError(string what, Exception ex) =>
            new(MessageType.Error, $"Could not save {what}: {ex.Message}", ex);
    }
}
