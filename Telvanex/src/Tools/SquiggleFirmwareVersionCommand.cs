/*
 * Console command, keyed by the text squigglefwv, that reads the squiggle firmware version from
 * the stage controller and writes it to the console.
 */
using Telvanex.Base.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    internal class SquiggleFirmwareVersionCommand : IConsoleCommand
    {
        private readonly IConsole console;
        private readonly IStageController stageController;

        public string CommandKey => "squigglefwv";

        public SquiggleFirmwareVersionCommand(IStageController stageController, IConsole console)
        {
            this.stageController = stageController;
            this.console = console;
        }

        /// <summary>
        /// The argument string is ignored.
        /// </summary>
        public void Execute(string argString)
        {
            console.WriteLine(this.stageController.ReadSquiggleFirmwareVersion());
        }
    }
}
