/*
 * Console command "stageinit" that initializes the stage. It initializes Z, moves Z to fully
 * retracted, then initializes x/y only if required, and prints a line before each step. The
 * argument string is ignored.
 */
using Telvanex.Base.Controls;
using Telvanex.Devices;
using static Telvanex.Devices.Bot;

namespace Telvanex.Tools
{
    internal class StageInitCommand : IConsoleCommand
    {
        public string CommandKey => "stageinit";
        private readonly IConsole console;
        private readonly IStageController stageController;

        public StageInitCommand(IStageController stageController, IConsole console)
        {
            this.stageController = stageController;
            this.console = console;
        }

        public void Execute(string argString)
        {
            console.WriteLine("Initializing z axis...");
            stageController.InitializeZ();
            console.WriteLine("Retracting head...");
            stageController.MoveZ(SpecialZPositions.FullyRetracted);
            console.WriteLine("Initializing x/y...");
            // The calls are sequential, so x/y starts only after the Z steps above have returned.
            stageController.InitializeXYIfRequired();
        }
    }
}
