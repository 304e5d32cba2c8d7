/*
 * Console command "iostat" prints the stage controller's RS-232 statistics and ignores any
 * argument.
 */
using Telvanex.Base.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    internal class IOStatsCommand : IConsoleCommand
    {
        private readonly IConsole console;
        private readonly IStageController stageController;

        public IOStatsCommand(IStageController stageController, IConsole console)
        {
            this.stageController = stageController;
            this.console = console;
        }
        public string CommandKey => "iostat";

        public void Execute(string argString)
        {
            console.WriteLine(stageController.GetRs232Stats());
        }
    }
}
