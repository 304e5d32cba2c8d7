/*
 * Tests for the plate model and the editor's plate types: saving and reopening plate files,
 * snapping positions into shapes, naming the wells of a 12-well layout and validating editor
 * plates. SetUp gives each test a unique temp file path, and TearDown deletes it. The Describe
 * helpers flatten a plate into one string, with millimetres rounded to six places, so a
 * save-and-open round trip is checked with a single equality. Editor validation is polled:
 * Validate waits for IsValidating to clear before it reads PlateIssues.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using Telvanex.Base.Plates;
using Telvanex.Shared.Units;
using Editor = Telvanex.PlateEditor.DataTypes;

namespace Telvanex.Tests
{
    [TestFixture]
    public class PlateTests
    {
        private string file = "";

        /// <summary>
        /// A new GUID per test keeps each test's plate file apart from every other test's.
        /// </summary>
        [SetUp]
        public void SetUp() => file = Path.Combine(Path.GetTempPath(), "telvanex-plate-" + Guid.NewGuid().ToString("N") + ".plate");

        [TearDown]
        public void TearDown() => File.Delete(file);

        private static Length Mm(double mm) => Length.FromMillimeter(mm);

        /// <summary>
        /// 4 x 3 wells of 9 mm, 27 mm apart, the first at (23.5, 15.8) mm; points in each well.
        /// </summary>
        private static UserPlate TwelveWellPlate()
        {
            var plate = new UserPlate("12 wells") { ContentOffset = Mm(1.5) };
            var wells = new Pattern("Wells", new Ellipse(new Size2D(Mm(9), Mm(9))))
            {
                // Well centres are x = 23.5 + 27·i for i from 0 to 3 (23.5, 50.5, 77.5, 104.5) and
                // y = 15.8 + 27·j for j from 0 to 2 (15.8, 42.8, 69.8), each well a 9 mm circle
                // with a 4.5 mm radius.
                Position = new PlatePos2D(23.5, 15.8), XRepetition = 4, YRepetition = 3, XSpacing = Mm(27), YSpacing = Mm(27),
            };
            ((Shape)wells.Repeatable).Points = new Pattern("Points", new Point())
            {
                Position = new PlatePos2D(-2, -1), XRepetition = 5, YRepetition = 3, XSpacing = Mm(1), YSpacing = Mm(1),
            };
            // A second layer with a rectangle makes the round trip cover more than one layer and
            // more than one shape type.
            plate.Layers.Add(new ZLayer("Content level 1") { Patterns = { wells } });
            plate.Layers.Add(new ZLayer("Content level 2") { Patterns = { new Pattern("Mark", new Rectangle(new Size2D(Mm(2), Mm(1)))) { Position = new PlatePos2D(5, 80) } } });
            return plate;
        }

        /// <summary>
        /// Rounding to six decimals absorbs floating-point noise from unit conversions, so equal
        /// plates produce equal strings.
        /// </summary>
        private static double R(Length l) => Math.Round(l.ToMillimeter(), 6);

        /// <summary>
        /// Recurses into a shape's point pattern; a pattern without one ends in empty brackets.
        /// </summary>
        private static string Describe(Pattern p) =>
            $"{p.Name} {p.Repeatable.GetType().Name} {R(p.Repeatable.Size.X)}x{R(p.Repeatable.Size.Y)} " +
            $"@{R(p.Position.X)},{R(p.Position.Y)} {p.XRepetition}x{p.YRepetition} " +
            $"{R(p.XSpacing)}/{R(p.YSpacing)} [{((p.Repeatable as Shape)?.Points is Pattern points ? Describe(points) : "")}]";

        private static string Describe(UserPlate plate) =>
            $"{plate.Name} {R(plate.Size.X)} {R(plate.PlateHeight)} {R(plate.ContentOffset)}: " +
            string.Join("; ", plate.Layers.Select(l => l.Name + ": " + string.Join(", ", l.Patterns.Select(Describe))));

        [Test]
        public void SavedPlateOpensWithSameLevelsPatternsAndPositions()
        {
            var plate = TwelveWellPlate();
            plate.SaveTo(file);

            var opened = UserPlate.Open(file);

            Assert.That(Describe(opened), Is.EqualTo(Describe(plate)));
            Assert.That(Describe(opened), Does.Contain("Wells Ellipse 9x9 @23.5,15.8 4x3 27/27 [Points Point 0x0 @-2,-1 5x3 1/1 []]"));
            Assert.That(opened.Layers[1].Patterns[0].Repeatable, Is.InstanceOf<Rectangle>());
        }

        [Test]
        public void PositionsSnapIntoShapesAndWellsAreNamedFromTheTopRow()
        {
            var plate = TwelveWellPlate();
            var wells = plate.Layers[0].Patterns[0];

            // (52, 44) lies 1.5 mm right of and 1.2 mm above the centre (50.5, 42.8), a distance
            // of about 1.92 mm, which is inside the 4.5 mm radius, so the point snaps to that
            // centre.
            Assert.That(wells.SnapToPointInShape(new PlatePos2D(52, 44), out var center), Is.True);
            Assert.That((center.X.ToMillimeter(), center.Y.ToMillimeter()), Is.EqualTo((50.5, 42.8)).Within(1e-9));
            // Between two wells: not inside, but the nearest well is still given.
            Assert.That(wells.SnapToPointInShape(new PlatePos2D(62, 42.8), out center), Is.False);
            // (62, 42.8) is 11.5 mm from the well at 50.5 and 15.5 mm from the one at 77.5, so the
            // nearer well is reported.
            Assert.That(center.X.ToMillimeter(), Is.EqualTo(50.5).Within(1e-9));
            Assert.That(plate.SnapInSampleArea(new PlatePos2D(62, 42.8), out var corrected), Is.False);
            // The sample-area snap gives 55 mm, which is 50.5 plus the 4.5 mm radius: the well's
            // edge on the side facing the point.
            Assert.That(corrected.X.ToMillimeter(), Is.EqualTo(55).Within(1e-9));
            // (24, 16) falls inside the first well, so both the wells pattern and its nested point
            // pattern are found.
            Assert.That(UserPlate.FindPointPattern(plate, new PlatePos2D(24, 16), out var shapes, out var points), Is.True);
            Assert.That((shapes, points), Is.EqualTo((wells, ((Shape)wells.Repeatable).Points)));

            var washWells = plate.WashWellSet.ToList();
            Assert.That(plate.Is12WellPlate, Is.True);
            // Rows are lettered from the top: A is the row with the largest y (69.8 mm) and C the
            // lowest (15.8 mm), with columns numbered left to right.
            Assert.That(washWells.Select(w => w.UIName), Is.EqualTo(new[] { "A1", "A2", "A3", "A4", "B1", "B2", "B3", "B4", "C1", "C2", "C3", "C4" }));
            var a1 = washWells[0].WashPosition;
            var c2 = washWells[9].WashPosition;
            // Index 9 is the third row's second well, so C2 sits at x 50.5, y 15.8, while A1 sits
            // at x 23.5, y 69.8.
            Assert.That(new[] { a1.X, a1.Y, c2.X, c2.Y }.Select(l => l.ToMillimeter()), Is.EqualTo(new[] { 23.5, 69.8, 50.5, 15.8 }).Within(1e-9));
            Assert.That(washWells[0].IsMergedFrom(((UserPlate)plate.Clone()).WashWellSet.First()), Is.True);
        }

        [Test]
        public void PlateMadeInTheEditorOpensWithSameContent()
        {
            var plate = new Editor.UserPlate("editor plate");
            plate.AddLayer("Content level 1");
            plate.Layers[0].AddPattern("Shape 1");
            var shape = plate.Layers[0].Patterns[0];
            shape.ShapeType = Editor.ShapeType.Rectangle;
            shape.XRepetition = 2;
            shape.XPosition = Mm(20);
            shape.Shape.Points = new Editor.Pattern("Shape 1_Point", shape.Shape) { XRepetition = 3 };
            // With three points, centring puts the first one at -1 mm, as the assertion on the
            // opened plate expects.
            shape.Shape.Points.CenterPattern();
            plate.SaveTo(file, true);

            var opened = Editor.UserPlate.Open(file);

            var openedShape = opened.Layers.Single().Patterns.Single();
            Assert.That((opened.Name, opened.Layers[0].Name, openedShape.Name), Is.EqualTo(("editor plate", "Content level 1", "Shape 1")));
            Assert.That((openedShape.ShapeType, openedShape.XRepetition, openedShape.XPosition, openedShape.YPosition),
                Is.EqualTo((Editor.ShapeType.Rectangle, 2, Mm(20), Mm(5))));
            var points = openedShape.Shape.Points;
            Assert.That((points.IsPointPattern, points.Name, points.XRepetition, points.XPosition), Is.EqualTo((true, "Shape 1_Point", 3, Mm(-1))));
            // A plate opened from a path keeps that path and has no managed file name.
            Assert.That((opened.FilePath, opened.ManagedFileName), Is.EqualTo((file, (string)null)));
        }

        [Test]
        public void ValidationReportsOverlapsAndTooManyShapes()
        {
            var plate = new Editor.UserPlate("plate");
            plate.AddLayer("Content level 1");
            var layer = plate.Layers[0];
            layer.AddPattern("Shape 1");
            // A single shape on the plate raises no issue.
            Assert.That(Validate(plate), Is.Empty);

            // The new shape overlaps the first until it is moved to x = 20 mm.
            layer.AddPattern("Shape 2");
            Assert.That(Validate(plate).Select(i => i.ErrorMessage), Is.EqualTo(new[] { "plate: Some shapes overlap, do not fit within the plate boundaries or they are not reachable by the probe" }));

            layer.Patterns[1].XPosition = Mm(20);
            Assert.That(Validate(plate), Is.Empty);

            // 20 × 20 gives 400 repetitions, above the 384-shape limit the message names.
            layer.Patterns[1].XRepetition = 20;
            layer.Patterns[1].YRepetition = 20;
            Assert.That(Validate(plate).Select(i => i.ErrorMessage), Has.Some.Contains("More than 384 shapes"));
        }

        private static System.Collections.Generic.IList<Telvanex.Base.Controls.IErrorProvider> Validate(Editor.UserPlate plate)
        {
            plate.Validate();
            // SpinUntil polls for up to 5000 ms; asserting its result fails the test on a timeout
            // instead of reading issues while validation is still running.
            Assert.That(SpinWait.SpinUntil(() => !plate.IsValidating, 5000), Is.True);
            return plate.PlateIssues;
        }
    }
}
