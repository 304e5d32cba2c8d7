/*
 * Handles the "move" console command. It parses a mode word followed by option and value pairs and
 * starts from the stage's current position. In "abs" mode each given axis is replaced by its
 * value, and in "rel" mode the value is added to the current position. Axes that are not given
 * keep their current value. The stage then moves on Z first, then on X and Y, and the position
 * read back afterwards is printed.
 */
using Telvanex.Devices;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;

namespace Telvanex.Tools
{
    class MoveCommand : Base.Controls.IConsoleCommand
    {
#pragma warning disable IDE1006 // Naming Styles
        public string CommandKey => "move";
#pragma warning restore IDE1006 // Naming Styles

        private readonly IStageController stageController;
        private readonly Base.Controls.IConsole console;
        private const string HelpMessage = "Usage: move (abs|rel) [-x xpos] [-y ypos] [-z zpos] [-v speed]\n"
                                         + "Hint: x, y, z need a unit like um or mm, v like um/s or mm/s\n"
                                         + "Warning: The bot always moves on the z-axis first!";
        private const string AbsoluteArgument = "abs";
        private const string RelativeArgument = "rel";
        private const string XArgument = "-x";
        private const string YArgument = "-y";
        private const string ZArgument = "-z";
        private const string SpeedArgument = "-v";

        public MoveCommand(IStageController stageController, Base.Controls.IConsole console)
        {
            this.stageController = stageController;
            this.console = console;
        }

        public void Execute(string argString)
        {
            string[] args = argString.Trim().Split(' ');
            // The string is split on single spaces into a mode word plus option and value pairs,
            // so the token count must be odd and greater than one. For example, "rel -x 5um" has 3
            // tokens and passes, while "rel -x" has 2 and a bare "abs" has 1, and both only print
            // the help text.
            if ((args.Length == 1) || (args.Length % 2 != 1) || ((args[0] != AbsoluteArgument) && (args[0] != RelativeArgument)))
            {
                console.WriteLine(HelpMessage);
                return;
            }

            // there i at least one command argument (abs|rel) and 0 or more dashed argument (-x] 45um)
            string modeString = args[0];
            var argDict = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i += 2)
            {
                // Dictionary.Add throws on a repeated option, so "-x 1um -x 2um" does not parse.
                argDict.Add(args[i], args[i + 1]);
            }

            var pos = stageController.GetCurrentStagePos();
            Length x = pos.X;
            Length y = pos.Y;
            Length z = pos.Z;
            // This default speed, built from 40 mm, is used when no -v option is given.
            var speed = Velocity.FromDistance(Length.FromMillimeter(40));

            foreach (var key in argDict.Keys)
            {
                switch (key)
                {
                    case XArgument:
                        var xFromString = Length.FromUnitString(argDict[XArgument]);
                        // Example: with the current x at 100um, "rel -x 5um" gives 105um and "abs
                        // -x 5um" gives 5um.
                        x = modeString == AbsoluteArgument ? xFromString : x + xFromString;
                        break;
                    case YArgument:
                        var yFromString = Length.FromUnitString(argDict[YArgument]);
                        y = modeString == AbsoluteArgument ? yFromString : y + yFromString;
                        break;
                    case ZArgument:
                        var zFromString = Length.FromUnitString(argDict[ZArgument]);
                        z = modeString == AbsoluteArgument ? zFromString : z + zFromString;
                        break;
                    case SpeedArgument:
                        speed = Velocity.FromUnitString(argDict[SpeedArgument]);
                        break;
                    default:
                        // An unknown option prints the help text and leaves before any motion,
                        // even if earlier options were already parsed.
                        console.WriteLine(HelpMessage);
                        return;
                }
            }

            // Z is moved before X and Y, as the help text warns, using the same speed for both
            // moves.
            stageController.MoveZ(z, speed);
            stageController.MoveXY(new Pos2D(x, y, stageController.CoordinateSystem), speed);
            console.WriteLine("New position: " + stageController.GetCurrentStagePos().ToString());
        }
    }
}
