/*
 * Turns one console line into one of three pressure actions and otherwise prints the usage text.
 * The controller is only queried or called here; all pressure handling stays in
 * PressureController.
 */
using Telvanex.Base.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.Devices
{
    /// <summary>
    /// Console command "pressure": without arguments prints the commanded pressure, "set VALUE"
    /// (with a unit, e.g. 20mbar) sets it and "release" releases it.
    /// </summary>
    internal class PressureControllerCommand : IConsoleCommand
    {
        private const string HelpMessage = "Usage: pressure [set VALUE | release]; VALUE needs a unit like mbar or Pa";
        private readonly IConsole console;
        private readonly PressureController pressureController;

        public PressureControllerCommand(IConsole console, PressureController pressureController)
        {
            this.console = console;
            this.pressureController = pressureController;
        }

        public string CommandKey => "pressure";

        public void Execute(string argString)
        {
            // argString must not be null, since Trim is called on it. Empty entries are dropped,
            // so extra spaces between words do not change the result.
            var args = argString.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Every other shape prints the help instead of acting: an unknown word, an extra word,
            // or "set" with a value that Pressure.TryParse rejects.
            if (args.Length == 0)
                console.WriteLine(pressureController.CurrentPressure.ToUnitString());
            else if (args.Length == 2 && args[0] == "set" && Pressure.TryParse(args[1], out var p))
                pressureController.SetPressure(p);
            else if (args.Length == 1 && args[0] == "release")
                pressureController.ReleasePressure();
            else
                console.WriteLine(HelpMessage);
        }
    }
}
