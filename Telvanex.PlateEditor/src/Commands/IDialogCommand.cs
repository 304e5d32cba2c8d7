using System.Windows.Input;

namespace Telvanex.PlateEditor.Commands {
    /// <summary>
    /// command to display a dialog
    /// </summary>
    public interface IDialogCommand : ICommand {
        /// <summary>
        /// Returns true when the dialog should close as soon as the call returns.
        /// </summary>
        bool DialogExecute(object parameter);
    }

}
