using System;
using static Telvanex.PlateEditor.Controls.ButtonDialogVM;

namespace Telvanex.PlateEditor.Commands {
    /// <summary>
    /// command to display a dialog
    /// </summary>
    public interface IAsyncDialogCommand : IDialogCommand {
        /// <summary>
        /// Raised when background work finishes successfully, so the dialog can close.
        /// </summary>
        public event EventHandler DialogExecuteCompleted;
    }

}
