/*
 * Tests CollisionEngine and ClearanceModel with small hand-built point sets. The File helper turns
 * flat x, z pairs into a CollisionInputFile, and the batch test places files apart by OriginX. The
 * checks cover which file collides with which, which clearance part is blamed, collisions of a
 * file with its own earlier points, progress reporting, and how the clearance model labels points
 * around the current voxel.
 */
using System.Collections.Generic;
using NUnit.Framework;
using Telvanex.CollisionChecking;

namespace Telvanex.Tests
{
    [TestFixture]
    public class CollisionCheckingTests
    {
        /// <summary>
        /// Coordinates come as alternating x and z values, so 0, 0, 0, 20 gives points (0,0) and
        /// (0,20); Dy and Pressure stay all zero.
        /// </summary>
        private static CollisionInputFile File(int index, string name, double originX, params double[] xz)
        {
            // An odd trailing value is dropped by the integer division.
            int n = xz.Length / 2;
            var f = new CollisionInputFile { Index = index, Name = name, OriginX = originX, Dx = new double[n], Dy = new double[n], Dz = new double[n], Pressure = new double[n] };
            for (int i = 0; i < n; i++) { f.Dx[i] = xz[2 * i]; f.Dz[i] = xz[2 * i + 1]; }
            return f;
        }

        [Test]
        public void BatchIsCheckedInCounterOrderAndNamesTheLimitingPart()
        {
            // Given last-first: the column (No0001) is printed before the voxel beside it (No0002).
            var files = new List<CollisionInputFile>
            {
                File(3, "far_No0003", 5000, 0, 0),
                File(2, "beside_No0002", 10, 0, 0),
                File(1, "column_No0001", 0, 0, 0, 0, 20, 0, 50),
            };
            // Only the last reported progress is kept; it must be 1.0 once the batch ends.
            double progress = 0;
            var results = CollisionEngine.Run(files, new CollisionOptions(), p => progress = p);

            // The offender index 1 is the column, so beside_No0002 is blamed on the earlier column
            // and not on the far file at OriginX 5000.
            Assert.That(results[1].Collided, Is.True);
            Assert.That(results[1].Offenders, Is.EqualTo(new[] { 1 }));
            Assert.That(results[1].Parts, Is.EqualTo(new[] { ClearancePart.Cantilever }));
            Assert.That(results[0].Collided || results[2].Collided, Is.False);
            Assert.That(progress, Is.EqualTo(1.0).Within(1e-9));
        }

        [Test]
        public void FileCollidingWithItsOwnEarlierColumnIsFlagged()
        {
            // Points (0,0), (0,50), (10,0), (10,5): the last two lie beside the earlier column,
            // giving two self hits, the first at voxel 2.
            var results = CollisionEngine.Run(new[] { File(7, "self", 0, 0, 0, 0, 50, 10, 0, 10, 5) }, new CollisionOptions());

            Assert.That(results[0].SelfCollided, Is.True);
            Assert.That(results[0].SelfHitCount, Is.EqualTo(2));
            Assert.That(results[0].FirstSelfCollisionVoxel, Is.EqualTo(2));
            Assert.That(results[0].SelfParts, Is.EqualTo(new[] { ClearancePart.Cantilever }));
            // Self hits are reported in their own fields; Collided stays false with no other file
            // present.
            Assert.That(results[0].Collided, Is.False);
        }

        [Test]
        public void ClearanceModelAttributesKnobsAndLeavesFarPointsFree()
        {
            // Points right knob, left knob, far away; the current voxel (origin) last.
            double[] x = { 750, -750, 10000, 0 }, y = { 260, 260, 0, 0 }, z = { 150, 50, 50, 0 };
            var zMap = new double[4];
            var part = new ClearancePart[4];
            ClearanceModel.Evaluate(x, y, z, 4, 4, new ConsumableConfiguration(), new ClearanceScratch(), zMap, part);

            // The origin point, the current voxel, is labelled PyramidTip; the point at x 10000 is
            // touched by no part.
            Assert.That(part, Is.EqualTo(new[] { ClearancePart.PlasticRightKnob, ClearancePart.PlasticLeftKnob, ClearancePart.None, ClearancePart.PyramidTip }));
            // The right-knob point at z 150 maps to -50 and the left one at z 50 to 50, while the
            // free point keeps a positive value.
            Assert.That(zMap[0], Is.EqualTo(-50).Within(1e-9));
            Assert.That(zMap[1], Is.EqualTo(50).Within(1e-9));
            Assert.That(zMap[2], Is.GreaterThan(0));
        }
    }
}
