/*
 * Tests for reading and writing print structure CSV files, each test working in its own new
 * temporary folder against a worktable whose substrate sits 1 mm, 2 mm from the stage root at zero
 * angle. One test reads a valid file and checks its header values, stage start position, move
 * lines and Z extremes, then writes it back in stage coordinates and reads the copy again. The
 * other test checks that broken files throw InvalidDataException whose message names the problem
 * or the file line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using Telvanex.Actions.Print3D;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// The print file reader and writer (the print job itself holds WPF types and cannot be made here).
    /// </summary>
    public class ActionsPrintFileTests
    {
        private static string NewDir()
        {
            // A GUID in N format makes the folder name unique, so separate runs don't share files.
            string dir = Path.Combine(Path.GetTempPath(), "ActionsPrintFileTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static Telvanex.Worktable.Worktable NewWorktable()
        {
            var worktable = new Telvanex.Worktable.Worktable(null);
            worktable.SetupCoordinateSystems(CoordinateSystem.CreateRoot("stage"));
            // The 1 mm, 2 mm substrate offset is what turns StartPos 100,200 µm into the 1100,2200
            // µm stage position that the first test expects.
            worktable.SetSubstrateOffsetAndAngle(new Vector2D(Length.FromMillimeter(1), Length.FromMillimeter(2)), Angle.FromDegrees(0), false);
            return worktable;
        }

        /// <summary>
        /// 3D print from a file: the header gives version and layout, the start position in
        /// substrate coordinates is converted to the stage, and the writer's file reads back the same.
        /// </summary>
        [Test]
        public void PrintFileIsReadAndWrittenBackTheSame()
        {
            string dir = NewDir();
            string file = Path.Combine(dir, "L12_part3.csv");
            // The moves sit on the fifth, seventh and eighth lines of the file because the blank
            // sixth line is skipped, hence SourceLine 5, 7, 8; the fifth column gives RelPot and
            // the third gives Z.
            File.WriteAllLines(file, new[] { "V3", "#Layout,L12", "#CoordinateSystem,Substrate", "StartPos,100,200",
                                              "0,0,0,50,120", "", "10.5,-4,2,50,0", "20,0,-1.5,60,-30" });
            var worktable = NewWorktable();
            var reader = new PrintStructureFileReader(worktable);

            string layout = "", version = "";
            reader.PreRead(file, null, ref layout, v => version = v);
            Assert.That((version, layout), Is.EqualTo(("V3", "L12")));
            PrintStructure structure = reader.Read(file, null, v => version = v);
            Assert.That(new[] { structure.StartPos2D.X.ToMicrometer(), structure.StartPos2D.Y.ToMicrometer() }, Is.EqualTo(new[] { 1100, 2200 }).Within(1e-6));
            var moves = structure.GetMoveInstructions();
            Assert.That(moves.Select(m => m.SourceLine), Is.EqualTo(new[] { 5, 7, 8 }));
            Assert.That(moves.Select(m => m.RelPot), Is.EqualTo(new[] { 120.0, 0, -30 }));
            // The Z extremes come from the third column of the three moves: 0, 2 and -1.5 give
            // -1.5 and 2.
            Assert.That((structure.LowestRelativeZ.ToMicrometer(), structure.HighestRelativeZ.ToMicrometer()), Is.EqualTo((-1.5, 2.0)));

            // The copy is labelled as stage coordinates, and its start is expected to stay at 1100
            // µm when read again rather than gain the 1 mm offset a second time.
            structure.HashtagParameters["CoordinateSystem"] = "Stage";
            string copy = Path.Combine(dir, "copy.csv");
            new PrintStructureFileWriter(worktable.StageCoordinates).Write(structure, copy, ProcessTypeEnum.PrintingProcess);
            PrintStructure again = reader.Read(copy, null, v => version = v);
            Assert.That(again.StartPos2D.X.ToMicrometer(), Is.EqualTo(1100).Within(1e-6));
            Assert.That(again.GetMoveInstructions().Select(m => (m.X, m.Y, m.Z, m.Pressure, m.RelPot)),
                        Is.EqualTo(moves.Select(m => (m.X, m.Y, m.Z, m.Pressure, m.RelPot))));
        }

        [Test]
        public void BrokenPrintFilesAreRefusedWithTheLine()
        {
            string dir = NewDir();
            var reader = new PrintStructureFileReader(NewWorktable());
            string Write(string name, params string[] lines)
            {
                File.WriteAllLines(Path.Combine(dir, name), lines);
                return Path.Combine(dir, name);
            }

            // A V2 file without a StartPos line is refused with a message about the start
            // position.
            Assert.That(() => reader.Read(Write("nostart.csv", "V2", "0,0,0,1"), null, _ => { }),
                        Throws.InstanceOf<InvalidDataException>().With.Message.Contains("start position"));
            Assert.That(() => reader.Read(Write("bad.csv", "V3", "StartPos,0,0", "0,0,0,1,x"), null, _ => { }),
                        Throws.InstanceOf<InvalidDataException>().With.Message.Contains("line 3"));
            Assert.That(() => reader.Read(Write("v2short.csv", "V2", "#Substrate,S7", "StartPos,0,0", "0,0,0"), null, _ => { }),
                        Throws.InstanceOf<InvalidDataException>().With.Message.Contains("line 4"));
        }
    }
}
