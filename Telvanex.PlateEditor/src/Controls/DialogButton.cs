using Telvanex.PlateEditor.Commands;
using static Telvanex.PlateEditor.Controls.ButtonDialogVM;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// One choice of a ButtonDialog. Its command closes the dialog once the wrapped command is
    /// done; a button without a command just closes it.
    /// </summary>
    public class DialogButton
    {
        public DialogButton(string text, string description) : this(text, description, new DelegateDialogCommand(null), null)
        {
        }

        public DialogButton(string text, string description, IDialogCommand command) : this(text, description, command, null)
        {
        }

        public DialogButton(string text, string description, IDialogCommand command, object parameter)
        {
            Text = text;
            Description = description;
            Parameter = parameter;
            Command = command switch
            {
                DialogCommand dialogCommand => dialogCommand,
                IAsyncDialogCommand asyncCommand => new WrapperDialogCommand(asyncCommand),
                _ => new WrapperDialogCommand(command),
            };
        }

        /// <summary>
        /// Closes the dialog with ReturnValue.Cancel. A new button each time, as a button serves one dialog.
        /// </summary>
        public static DialogButton CancelButton => new("Cancel", "Return without changes", new DelegateDialogCommand(null, ReturnValue.Cancel), null);

        public string Text { get; }
        public string Description { get; }
        public DialogCommand Command { get; }
        public object Parameter { get; }
    }
}
