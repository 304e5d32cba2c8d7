/*
 * Prints the origin of each worktable coordinate system expressed in stage coordinates, one line
 * per system. The command's argument text is ignored.
 */
using Telvanex.Base.Controls;
using Telvanex.Worktable;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    class OffsetsCommand : IConsoleCommand
    {
        public string CommandKey => "offsets";

        private readonly Worktable.Worktable worktable;
        private readonly IConsole console;

        public OffsetsCommand(Worktable.Worktable worktable, IConsole console)
        {
            this.worktable = worktable;
            this.console = console;
        }

        public void Execute(string argString)
        {
            // The stage system is listed against itself first, which gives a reference line for
            // the others.
            WriteCoordinateSystemOffset(worktable.StageCoordinates, worktable.StageCoordinates);
            WriteCoordinateSystemOffset(worktable.StageCoordinates, worktable.ProbeCoordinates);
            WriteCoordinateSystemOffset(worktable.StageCoordinates, worktable.TopCamCoordinates);
            WriteCoordinateSystemOffset(worktable.StageCoordinates, worktable.TopVideoCoordinates);
            WriteCoordinateSystemOffset(worktable.StageCoordinates, worktable.BottomCamCoordinates);
            WriteCoordinateSystemOffset(worktable.StageCoordinates, worktable.BottomVideoCoordinates);
        }

        private void WriteCoordinateSystemOffset(CoordinateSystem root, CoordinateSystem offsetSystem)
        {
            // Each line shows the system's name and its origin converted with To(root).
            console.WriteLine(offsetSystem.Name + ": " + offsetSystem.Origin.To(root));
        }
    }
}
