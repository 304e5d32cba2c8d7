/*
 * Tests for the print logging path. VoxelDetector classifies a stream of PrintTick states into
 * voxels, MappingLogFile turns the voxels it receives into surface map entries and a CSV file, and
 * BackgroundLogger buffers lines below a versioned header. Tick states are built by OR-ing the
 * Scripting and Setpoint flags with small counters in the low bits, and each test feeds the ticks
 * one at a time in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using Telvanex.Actions.Print3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    public class ActionsTests
    {
        private const int Scripting = 0x200000;
        private const int Setpoint = 0x150;

        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ActionsTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Mapping: the capture stream goes through the voxel detector; each mapping point whose
        /// approach reached the setpoint gets the surface Z in the map, at its absolute position.
        /// </summary>
        [Test]
        public void MappingLogTurnsTheCaptureStreamIntoASurfaceMap()
        {
            string dir = NewDir();
            var stage = CoordinateSystem.CreateRoot("stage");
            var points = new List<MoveInstruction> { new MoveInstruction(0, 0, 5), new MoveInstruction(10, 0, 5), new MoveInstruction(20, 0, 5) };
            var start = new Pos2D(Length.FromMicrometer(100), Length.FromMicrometer(200), stage);
            // GenerateFileName puts a timestamp before the given suffix; the last assertion reads
            // it back in year-month-day-hour-minute-second form, joined by dashes.
            var map = new MappingLogFile(dir, dir, MappingLogFile.GenerateFileName(new DateTime(2024, 5, 6, 7, 8, 9), "S7_mapdata.csv"),
                                         points, start, new Dictionary<string, string> { ["Substrate"] = "S7" });
            var detector = new VoxelDetector(10000, points.Count);
            map.Open();

            var ticks = new List<(int state, double z)> { (0, 0), (Scripting | Setpoint, 1), (0, 0) }; // approach run
            ticks.AddRange(Enumerable.Repeat((Scripting, 0.0), 11));
            ticks.Add((Scripting | Setpoint, 12.5));              // surface of point 1, after 11 ticks
            ticks.AddRange(Enumerable.Repeat((Scripting | 1, 0.0), 12)); // point 2: no setpoint
            ticks.Add((Scripting | 2, 0));                         // closes point 2
            var voxels = new List<Voxel>();
            foreach (var (state, z) in ticks)
            {
                var tick = new PrintTick(0.1, z, state);
                detector.AddTick(tick, out Voxel voxel);
                // Each tick goes to the map together with whatever voxel the detector returned for
                // it, which may be null.
                map.Append(tick, voxel);
                if (voxel != null) voxels.Add(voxel);
            }
            map.Close();

            // Index 2 is the zero-state tick that directly follows the setpoint tick of the
            // approach run.
            Assert.That(detector.ApproachTickIndex, Is.EqualTo(2));
            // Both voxels are Normal even though point 2 never reached the setpoint, yet only
            // point 1 gets into the map, as the count of 1 shows.
            Assert.That(voxels.Select(v => v.Detection), Is.EqualTo(new[] { VoxelDetection.Normal, VoxelDetection.Normal }));
            Assert.That(voxels[0].Duration, Is.EqualTo(1.2).Within(1e-9));
            Assert.That(map.MappingResults.Count, Is.EqualTo(1));
            // Point 1 lies at offset 0,0, so its entry is the absolute start position 100,200 µm
            // with the Z of its setpoint tick, 12.5.
            Assert.That(new[] { map.MappingResults[0].X, map.MappingResults[0].Y, map.MappingResults[0].Z }, Is.EqualTo(new[] { 100, 200, 12.5 }).Within(1e-9));
            // The file holds a version line, a column header, each extra parameter as a #key,value
            // line, and then one row per mapped point.
            Assert.That(File.ReadAllLines(Path.Combine(dir, "2024-05-06-07-08-09_S7_mapdata.csv")),
                        Is.EqualTo(new[] { "MappingLog V1", "X [µm],Y [µm],Z [µm]", "#Substrate,S7", "100,200,12.5" }));
        }

        [Test]
        public void VoxelDetectorFlagsEarlySetpointsAsCollision()
        {
            // Only one plain Scripting tick comes between the approach and the next setpoint tick,
            // and the single voxel found is marked EarlyCollision at that tick's Z of 3.
            var detector = new VoxelDetector(1000, 10);
            var states = new[] { 0, Scripting | Setpoint, 0, Scripting, Scripting | Setpoint, Scripting | 1, Scripting | 1 };
            var found = new List<Voxel>();
            foreach (int state in states)
            {
                // A true result from AddTick hands out a finished voxel through the out parameter.
                if (detector.AddTick(new PrintTick(0, 3, state), out Voxel voxel)) found.Add(voxel);
            }

            Assert.That(found.Single().Detection, Is.EqualTo(VoxelDetection.EarlyCollision));
            Assert.That(found.Single().SetpointZLevel, Is.EqualTo(3));
        }

        /// <summary>
        /// A voxel run whose first point counter is not 0, after setpoint ticks: the first counter
        /// starts the first voxel.
        /// </summary>
        [Test]
        public void VoxelDetectorStartsFromTheFirstCounterOfTheVoxelRun()
        {
            var detector = new VoxelDetector(1000, 10);
            // The first Scripting tick already carries counter 1 together with Setpoint; three
            // ticks carry counter 1 before counter 2 arrives, and the voxel's Duration is expected
            // to be 3.
            var states = new[] { 0, Scripting | Setpoint, 0, Scripting | Setpoint | 1, Scripting | 1, Scripting | 1, Scripting | 2 };
            var found = new List<Voxel>();
            foreach (int state in states)
            {
                if (detector.AddTick(new PrintTick(0, 3, state), out Voxel voxel)) found.Add(voxel);
            }

            Assert.That(found.Single().Detection, Is.EqualTo(VoxelDetection.EarlyCollision));
            Assert.That(found.Single().Duration, Is.EqualTo(3).Within(1e-9));
        }

        /// <summary>
        /// Chamber log: lines are kept until Write (or the interval has passed) and appended to the
        /// file, which keeps its header across restarts.
        /// </summary>
        [Test]
        public void BackgroundLogAppendsBufferedLinesBelowItsHeader()
        {
            string dir = Path.Combine(NewDir(), "Background log");
            var log = new BackgroundLogger(dir, "T.txt", 1, "ChamberLog", "Temperature [°C], Time [Unix]", 600000);
            log.Open();
            log.Append("21.50, 1");
            // With the long interval the appended line stays in the buffer, so until Write the
            // file holds only its two header lines.
            Assert.That(File.ReadAllLines(Path.Combine(dir, "T.txt")), Has.Length.EqualTo(2));
            log.Write();

            // The second logger gets an interval of 0, writes its line at once, and finds the
            // header already in the file, so it adds no second header.
            var again = new BackgroundLogger(dir, "T.txt", 1, "ChamberLog", "Temperature [°C], Time [Unix]", 0);
            again.Open();
            again.Append("22.00, 2");
            Assert.That(File.ReadAllLines(Path.Combine(dir, "T.txt")),
                        Is.EqualTo(new[] { "ChamberLog V1", "Temperature [°C], Time [Unix]", "21.50, 1", "22.00, 2" }));
        }
    }
}
