using Telvanex.Base.Commands;
using static Telvanex.PlateEditor.Controls.ButtonDialogVM;
using Telvanex.PlateEditor.Controls;

namespace Telvanex.PlateEditor.Commands {
    /// <summary>
    /// Command which notifies the target dialog when it needs to close
    /// </summary>
    public abstract class DialogCommand : DelegateCmdBase, IDialogCommand {
        #region Members

        /// <summary>
        /// dialog view model owner
        /// </summary>
        private ButtonDialogVM dialog;
        /// <summary>
        /// Passed to the dialog on close. It is fixed when the command is built.
        /// </summary>
        private readonly ReturnValue returnValue;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogCommand" /> class.
        /// </summary>
        protected DialogCommand(ReturnValue returnValue = ReturnValue.Continue) {
            this.returnValue = returnValue;
        }

        #endregion

        #region Methods
        public abstract bool DialogExecute(object parameter);

        /// <summary>
        /// Sets the target dialog.
        /// </summary>
        public void SetTargetDialog(ButtonDialogVM dialog) {
            this.dialog = dialog;
        }

        /// <summary>
        /// Determines whether this instance can execute the specified parameter.
        /// </summary>
        /// <param name="parameter">The command parameter.</param>
        /// <returns>True if this instance can execute the specified parameter; otherwise, false.</returns>
        public override bool CanExecute(object parameter) {
            // Disabled until SetTargetDialog attaches a dialog, which also guards the close in
            // Execute.
            return dialog != null;
        }

        /// <summary>
        /// Executes the specified parameter.
        /// </summary>
        /// <param name="parameter">The command parameter.</param>
        public sealed override void Execute(object parameter) {
            // The dialog closes only when DialogExecute returns true. Asynchronous commands return
            // false and close later through AsyncCloseRequest.
            if (DialogExecute(parameter)) { 
                dialog.RequestClose(returnValue);
            }
        }
        /// <summary>
        /// Called once background work finishes. Does nothing if no dialog was attached.
        /// </summary>
        protected void AsyncCloseRequest() { 
            dialog?.RequestClose(returnValue);
        }

        #endregion
    }
}
