using System;
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;
using Telvanex.Actions.Print3D;
using Telvanex.Base.Plates;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// The 3D-printing batch and its collision check. The print job itself holds WPF types and
    /// cannot be made here: a job of the tests carries the structure the print file reader reads.
    /// </summary>
    public class Print3DBatchTests
    {
        /// <summary>
        /// A job placed by a print file, as the print job places it (start and move instructions).
        /// </summary>
        private class FileJob : PrintJobBase
        {
            private readonly PrintStructure structure;

            public FileJob(string file, string dir, PrintStructureFileReader reader) : base(file, dir, ProcessTypeEnum.PrintingProcess)
            {
                structure = reader.Read(file, null, _ => { });
            }

            public override void FinalizeJob(DateTime printStart) { }

            public override Pos2D GetStartPos() => structure.StartPos2D;

            public override IList<MoveInstruction> GetMoveInstructions() => structure.GetMoveInstructions();
        }

        /// <summary>
        /// The collision check asks the validator Printing3D sets: a structure reaching past the
        /// substrate is not printed, one on it keeps its state.
        /// </summary>
        [Test]
        public void ValidatorRefusesAStructureOutsideTheSampleAreaAndPassesOneInside()
        {
            string dir = Path.Combine(Path.GetTempPath(), "Print3DBatchTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var worktable = new Worktable.Worktable(null);
            worktable.SetupCoordinateSystems(CoordinateSystem.CreateRoot("stage"));
            var plate = new UserPlate("substrate");
            plate.Layers.Add(new ZLayer("Content level 1")
            {
                Patterns = { new Pattern("Substrate", new Rectangle(new Size2D(Length.FromMillimeter(20), Length.FromMillimeter(20)))) { Position = new PlatePos2D(30, 30) } }
            });
            worktable.LeftPlate = new EmptyPlate();
            worktable.RightPlate = plate;
            Pos2D center = worktable.GetAbsolutePosition(plate, new PlatePos2D(30, 30));
            var reader = new PrintStructureFileReader(worktable);
            BatchItem<PrintJobBase> Item(string name, double reachUm)
            {
                string file = Path.Combine(dir, name + ".csv");
                File.WriteAllLines(file, new[] { "V3", $"StartPos,{center.X.ToMicrometer()},{center.Y.ToMicrometer()}", "0,0,0,50,0", $"{reachUm},{reachUm},0,50,0" });
                return new BatchItem<PrintJobBase>(new FileJob(file, dir, reader));
            }
            var validated = new List<PrintJobBase>();

            var inside = Printing3D.ValidateStructure(Item("inside", 5000), worktable, validated.Add);
            var outside = Printing3D.ValidateStructure(Item("outside", 15000), worktable, validated.Add);

            Assert.That(inside.State, Is.EqualTo(BatchItem<PrintJobBase>.States.Ready));
            Assert.That(outside.State, Is.EqualTo(BatchItem<PrintJobBase>.States.NotInPrintingArea));
            Assert.That(validated.Count, Is.EqualTo(1));
        }
    }
}
