/*
 * Puts any IDialogCommand behind a dialog button: execution delegates to the wrapped command, and
 * a true result closes the dialog with Continue. For asynchronous commands, which return false,
 * the wrapper closes the dialog on the first DialogExecuteCompleted and then unsubscribes, so
 * later completions do not close it again.
 */
using System;
using static Telvanex.PlateEditor.Controls.ButtonDialogVM;

namespace Telvanex.PlateEditor.Commands {
    class WrapperDialogCommand : DialogCommand {
        #region Members

        public IDialogCommand wrappedCommand;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="WrapperDialogCommand" /> class.
        /// </summary>
        public WrapperDialogCommand(IDialogCommand command) : base(ReturnValue.Continue) {
            this.wrappedCommand = command;
        }

        /// <summary>
        /// Overload resolution picks this constructor when the argument's static type is
        /// IAsyncDialogCommand; otherwise no completion handler is attached.
        /// </summary>
        public WrapperDialogCommand(IAsyncDialogCommand command) : this((IDialogCommand)command) {
            command.DialogExecuteCompleted += WrappedCommand_DialogExecuteCompleted;
        }
        #endregion
        
        /// <inheritdoc/>
        public override bool CanExecute(object parameter) {
            // Enabled only after a target dialog is set and when the wrapped command also agrees.
            return base.CanExecute(parameter) && wrappedCommand.CanExecute(parameter);
        }
        /// <inheritdoc/>
        public override bool DialogExecute(object parameter) {
            return wrappedCommand.DialogExecute(parameter);
        }

        #region EventHandlers

        private void WrappedCommand_DialogExecuteCompleted(object sender, EventArgs e) {
            this.AsyncCloseRequest();
            ((IAsyncDialogCommand)wrappedCommand).DialogExecuteCompleted -= WrappedCommand_DialogExecuteCompleted;
        }
        #endregion eventhandlers
    }
}
