using System.Windows.Input;
using Telvanex.Devices;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// A button offered with a status message (e.g. "Retry"). The command takes the message.
    /// </summary>
    public abstract class StatusAction
    {
        protected StatusAction(string caption, string toolTip)
        {
            Caption = caption;
            ToolTip = toolTip;
            Command = new DelegateCommand(p => Execute((StatusMessage)p));
        }

        public string Caption { get; }

        public string ToolTip { get; }

        public ICommand Command { get; }

        public abstract void Execute(StatusMessage msg);
    }
}
