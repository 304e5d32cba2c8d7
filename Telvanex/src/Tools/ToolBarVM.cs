/*
 * Keeps two observable lists of tools, a main list and a bottom list, that views can bind to.
 * Adding a tool that is already in a list does nothing. The constructor also registers a toolbar
 * console command with the console.
 */
using System.Collections.ObjectModel;
using Telvanex.Base.Controls;

namespace Telvanex.Tools
{
    // the toolbarVM has a pool of tools and decides which
    //  ones should be visible in the toolbar
    public class ToolBarVM
    {
        private ToolBarConsoleCommand consoleCmd;
        public ObservableCollection<ToolBarTool> AvailableTools { get; } = new();
        public ObservableCollection<ToolBarTool> AvailableBottomTools { get; } = new();

        public ToolBarVM(ToolPool toolPool, IConsole console)
        {
            consoleCmd = new ToolBarConsoleCommand(this, toolPool, console);
            console.TryRegister(consoleCmd);
        }

        internal void RegisterBottomTools(ToolBarTool mediaBarTool)
        {
            if (AvailableBottomTools.Contains(mediaBarTool))
                return;

            AvailableBottomTools.Add(mediaBarTool);
        }

        internal void Register(ToolBarTool tool)
		{
			if (AvailableTools.Contains(tool))
				return;

			AvailableTools.Add(tool);
		}

        /// <summary>
        /// This removes only from AvailableTools; a tool in AvailableBottomTools stays there.
        /// </summary>
        internal void Unregister(ToolBarTool tool)
        {
            AvailableTools.Remove(tool);
        }
	}
}
