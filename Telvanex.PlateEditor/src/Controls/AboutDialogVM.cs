/*
 * View model for the about dialog: exposes the assembly version and a close command that raises
 * CloseRequested with a null result.
 */
using System.Windows.Input;
using Telvanex.Base.Commands;
using Telvanex.Base.Controls;

namespace Telvanex.PlateEditor.Controls
{
    public class AboutDialogVM : IModalOverlayContentManager
    {
        public AboutDialogVM()
        {
            // The null result carries no choice, unlike ButtonDialogVM's return value.
            CloseCmd = new DelegateCmdNoParam(() => CloseRequested?.Invoke(this, new CloseRequestArgs(null)));
        }

        public event EventHandler<CloseRequestArgs> CloseRequested;

        /// <summary>
        /// The version of the plate editor.
        /// </summary>
        public static Version Version { get; } = typeof(AboutDialogVM).Assembly.GetName().Version;

        public ICommand CloseCmd { get; }
    }
}
