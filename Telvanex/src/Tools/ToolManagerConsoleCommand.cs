/*
 * Handles the "toolmanager" console command. The argument string is split on spaces. One word is a
 * manager command, and only "list" is known, which prints the name of every tool in the pool. Two
 * words are a command followed by a tool name, and "show" or "hide" is then run on that tool on
 * the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Telvanex.Base.Controls;

namespace Telvanex.Tools
{
    internal class ToolManagerConsoleCommand : IConsoleCommand
    {
        private readonly ToolPool toolPool;
        private readonly IConsole console;

        public ToolManagerConsoleCommand(ToolPool toolPool, IConsole console)
        {
            this.toolPool = toolPool;
            this.console = console;
        }

        public string CommandKey { get { return "toolmanager"; } }

        private static readonly char[] argSplitter = new[] { ' ' };
        public void Execute(string argString)
        {
            // Empty entries are dropped, so "show  Ruler" with two spaces still gives 2 arguments.
            // An empty string gives 0 and reaches the error message. A tool name that contains a
            // space turns into 3 arguments and cannot be reached.
            var args = argString.Split(argSplitter, StringSplitOptions.RemoveEmptyEntries);
            switch(args.Length)
            {
                case 1:
                    ExecuteManagerCommand(args[0]);
                    break;
                case 2:
                    ExecuteToolCommand(args[0], args[1]);
                    break;
                default:
                    console.WriteLine($"{CommandKey}: invalid argument count: {args.Length} (expected 2)");
                    break;
            }
        }

        private void ExecuteManagerCommand(string command)
        {
            if(string.CompareOrdinal(command, "list") == 0)
            {
                ListTools();

                return;
            }

            console.WriteLine(CommandKey + ": unknown command '" + command + "'");
        }

        private void ListTools()
        {
            console.WriteLine("Registered tool tools:");
            foreach(var t in toolPool.GetAllTools())
            {
                console.WriteLine(t.Name);
            }
        }

        public void ExecuteToolCommand(string command, string toolName)
        {
            // The name is matched ordinally and so is case-sensitive. The first registered tool
            // with that exact name wins.
            if(!toolPool.TryGetTool(toolName, out var tool))
            {
                console.WriteLine(CommandKey + ": unknown tool: '" + toolName + "'");
                return;
            }

            if(string.CompareOrdinal(command, "show") == 0)
            {
                // Dispatcher.Invoke is synchronous, so the console thread waits until Show has run
                // on the UI thread, where the tool's WPF elements live. The bool that Show returns
                // is discarded.
                Application.Current.Dispatcher.Invoke(() =>
                    {
                        return tool.Show();
                    });
                return;
            }

            if(string.CompareOrdinal(command, "hide") == 0)
            {
                Application.Current.Dispatcher.Invoke(() => tool.Hide());
                return;
            }

            console.WriteLine(CommandKey + ": unknown command '" + command + "'");
        }
    }
}
