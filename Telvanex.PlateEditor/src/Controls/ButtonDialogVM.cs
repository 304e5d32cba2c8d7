using Telvanex.Base.Controls;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// A message with a choice of buttons, shown in the modal overlay. The overlay's result is the
    /// ReturnValue of the button's command.
    /// </summary>
    public class ButtonDialogVM : IModalOverlayContentManager
    {
        public enum ReturnValue { Continue, Cancel }

        public ButtonDialogVM(string message, IEnumerable<DialogButton> buttons)
        {
            Message = message;
            Buttons = buttons.ToList();
            foreach (var button in Buttons)
            {
                button.Command.SetTargetDialog(this);
            }
        }

        public event EventHandler<CloseRequestArgs> CloseRequested;

        public string Message { get; }

        public IReadOnlyList<DialogButton> Buttons { get; }

        public void RequestClose(ReturnValue returnValue)
        {
            CloseRequested?.Invoke(this, new CloseRequestArgs(returnValue));
        }
    }
}
