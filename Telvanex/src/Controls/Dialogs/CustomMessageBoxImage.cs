namespace Telvanex.Controls.Dialogs
{
    /// <summary>
    /// And enum inticating the options available for icons for the message box
    /// </summary>
    public enum CustomMessageBoxImage
    {
        Warning = 0,
        Question = 1,
        Information = 2,
        Error = 3,
        /// <summary>
        /// This value, like any other without its own case, hides the image.
        /// </summary>
        None = 4
    }
}
