/*
 * Console command "stop" that stops motion on the X, Y and Z axes in turn through the device
 * manager's Bot; any argument is ignored.
 */
using Telvanex.Base.Controls;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    internal class StopCommand : IConsoleCommand
    {
        public string CommandKey => "stop";
        private readonly DeviceManager deviceManager;

        public StopCommand(DeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
        }

        public void Execute(string argString)
        {
            deviceManager.Bot.StopMoveX();
            deviceManager.Bot.StopMoveY();
            deviceManager.Bot.StopMoveZ();
        }
    }
}
