/*
 * Handles the console's "toolbar" command. Arguments are split on spaces with empty entries
 * dropped. A single word is a manager command, and the only one is "list", which prints every
 * registered ToolBarTool's name. Two words are a verb followed by a tool name: add, remove and
 * trigger look the tool up in the pool, reject it unless it is a ToolBarTool, and run the action
 * synchronously on the application's dispatcher. Any other count or word prints an error to the
 * console.
 */
using Telvanex.Base.Controls;
using System;
using System.Linq;
using System.Windows;

namespace Telvanex.Tools
{
    internal class ToolBarConsoleCommand : IConsoleCommand
    {
        private static readonly char[] argSplitter = { ' ' };

        private readonly IConsole console;
        private readonly ToolBarVM toolBarVm;
        private readonly ToolPool toolPool;

        public ToolBarConsoleCommand(ToolBarVM toolBarVm, ToolPool toolPool, IConsole console)
        {
            this.toolBarVm = toolBarVm;
            this.toolPool = toolPool;
            this.console = console;
        }

        public string CommandKey { get; } = "toolbar";

        public void Execute(string argString)
        {
            // Repeated spaces are ignored; for example, "  add   Foo " splits into "add" and
            // "Foo".
            var subCommandArgs = argString.Split(argSplitter, StringSplitOptions.RemoveEmptyEntries);

            switch (subCommandArgs.Length)
            {
                case 1:
                    ExecuteManagerCommand(subCommandArgs[0]);
                    break;

                case 2:
                    ExecuteToolCommand(subCommandArgs[0], subCommandArgs[1]);
                    break;

                default:
                {
                    console.WriteLine($"{CommandKey}: invalid argument count: {subCommandArgs.Length} (expected 2)");
                    break;
                }
            }
        }

        private void ExecuteManagerCommand(string command)
        {
            // Command words are compared ordinally, so matching is case-sensitive and "List" is
            // rejected.
            if (string.CompareOrdinal(command, "list") == 0)
            {
                ListTools();
                return;
            }

            console.WriteLine(CommandKey + ": unknown command '" + command + "'");
        }

        private void ListTools()
        {
            console.WriteLine("Registered tool bar tools:");
            // Only pool entries that are ToolBarTool instances are listed.
            foreach (var tool in toolPool.GetAllTools().OfType<ToolBarTool>()) console.WriteLine(tool.Name);
        }

        private void ExecuteToolCommand(string command, string toolName)
        {
            // The tool name is the second word; an unknown name is reported, and nothing else
            // happens.
            if (!toolPool.TryGetTool(toolName, out var tool))
            {
                console.WriteLine($"{CommandKey}: unknown tool: '{toolName}'");
                return;
            }

            var toolBarTool = tool as ToolBarTool;
            if (toolBarTool == null)
            {
                console.WriteLine($"{CommandKey}: tool '{tool.Name}' is not a toolbar tool");
                return;
            }

            if (string.CompareOrdinal(command, "add") == 0)
            {
                // Dispatcher.Invoke blocks the console's thread until registration finishes on the
                // UI thread.
                Application.Current.Dispatcher.Invoke(() => toolBarVm.Register(toolBarTool));
                return;
            }

            if (string.CompareOrdinal(command, "remove") == 0)
            {
                Application.Current.Dispatcher.Invoke(() => toolBarVm.Unregister(toolBarTool));
                return;
            }

            if (string.CompareOrdinal(command, "trigger") == 0)
            {
                // Runs the tool's trigger command with a null parameter.
                Application.Current.Dispatcher.Invoke(() => toolBarTool.Trigger.Execute(null));
                return;
            }

            console.WriteLine(CommandKey + ": unknown command '" + command + "'");
        }
    }
}
