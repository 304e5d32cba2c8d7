/*
 * Adds a longer text to a status message that never requires action; ConfigurationError labels the
 * short text "Configuration".
 */
namespace Telvanex.StatusManager
{
    /// <summary>
    /// A status message with a longer explanation shown below its text.
    /// </summary>
    public class ExtendedStatusMessage : StatusMessage
    {
        public ExtendedStatusMessage(MessageType messageType, string text, string extendedText)
            : base(messageType, text, false)
        {
            ExtendedText = extendedText;
        }

        public string ExtendedText { get; }

        public static ExtendedStatusMessage ConfigurationError(string description, MessageType messageType) =>
            new(messageType, "Configuration", description);

        /// <summary>
        /// Empty Text shows only ExtendedText; otherwise both are joined, e.g. "Configuration:
        /// missing port".
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Text) ? ExtendedText : Text + ": " + ExtendedText;
    }
}
