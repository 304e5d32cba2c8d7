/*
 * Console command "humtemp" prints the stage controller's humidity and temperature reading and
 * ignores any argument.
 */
using Telvanex.Base.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    internal class HumidityTemperatureCommand : IConsoleCommand
    {
        private readonly IStageController stageController;
        private readonly IConsole console;
        public string CommandKey => "humtemp";
        public HumidityTemperatureCommand(IStageController stageController, IConsole console)
        {
            this.stageController = stageController;
            this.console = console;
        }

        public void Execute(string argString)
        {
            console.WriteLine(stageController.ReadHumidityAndTemperature());
        }
    }
}
