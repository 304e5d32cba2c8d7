using System;
using Telvanex.PlateEditor.Controls;
using static Telvanex.PlateEditor.Controls.ButtonDialogVM;

namespace Telvanex.PlateEditor.Commands {
    /// <summary>
    /// Dialog command that runs a delegate and closes the dialog when the delegate returns true.
    /// </summary>
    internal class DelegateDialogCommand : DialogCommand {
        #region members

        private readonly Func<bool> commandAction;

        #endregion members

        #region Constructor

        /// <summary>
        /// initializes a new instance of the <see cref="DelegateDialogCommand" /> class.
        /// </summary>
        /// <param name="commandAction">action to perform on dialog command execution</param>
        /// <param name="returnValue">dialog result on command completion</param>
        public DelegateDialogCommand(Func<bool> commandAction, ReturnValue returnValue = ReturnValue.Continue) :base (returnValue) {
            this.commandAction = commandAction;
        }

        #endregion Constructor

        #region methods

        /// <summary>
        /// executes the delegate command action
        /// </summary>
        /// <param name="parameter">An optional parameter</param>
        public override bool DialogExecute(object parameter) {
            // With no action the command always succeeds, so the dialog closes at once.
            return commandAction == null || commandAction();
        }

        #endregion methods
    }
}
