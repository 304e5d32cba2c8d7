/*
 * Console command "gc" forces a full collection, runs pending finalizers, then collects again to
 * reclaim finalized objects.
 */
using System;
using Telvanex.Base.Controls;

namespace Telvanex.Tools
{
    internal class GCCommand : IConsoleCommand
    {
        public string CommandKey => "gc";
        public void Execute(string argString)
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }
    }
}
