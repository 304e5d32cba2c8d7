namespace Telvanex.Controls.Dialogs
{
    /// <summary>
    /// Custom MessageBox Types for <see cref="MessageBoxTV"/>.
    /// </summary>
    public enum MessageBoxType
    {
        /// <summary>
        /// (?) Confirmation with Yes or No Buttons.
        /// </summary>
        ConfirmationWithYesNo = 0,
        /// <summary>
        /// (?) Confirmation with Yes, No or Cancel Buttons.
        /// </summary>
        ConfirmationWithYesNoCancel = 1,
        /// <summary>
        /// (?) Information with Info and OK Button.
        /// </summary>
        Information = 2,
        /// <summary>
        /// (?) Error with Error and OK Button.
        /// </summary>
        Error = 3,
        /// <summary>
        /// (?) Warning with Warning and OK Button.
        /// </summary>
        Warning = 4,
    }
}
