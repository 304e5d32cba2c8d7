using NUnit.Framework;
using Telvanex.Base.Plates;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// Coordinate systems and plate positions of the worktable.
    /// </summary>
    [TestFixture]
    public class WorktableTests
    {
        private static Length Mm(double mm) => Length.FromMillimeter(mm);

        [Test]
        public void TipTargetsAndPlatePositionsFollowTheOffsets()
        {
            var wt = new Worktable.Worktable(null);
            wt.SetupCoordinateSystems(CoordinateSystem.CreateRoot("stage"));
            wt.SetProbeOffset(new Vector2D(Mm(1), Mm(2)));
            wt.SetBottomCameraOffset(new Vector2D(Mm(-5), Length.Zero));
            wt.LeftPlate = new EmptyPlate();
            wt.RightPlate = new EmptyPlate();
            var target = new Pos2D(Mm(10), Mm(20), wt.StageCoordinates);

            // The stage goes to the target minus the probe offset, so the tip lands on the target.
            var stage = BotChauffeur.AdjustPositionToTip(wt, target);
            Assert.That((stage.X.ToMillimeter(), stage.Y.ToMillimeter()), Is.EqualTo((9.0, 18.0)).Within(1e-9));
            Assert.That(wt.CalculateStageToProbeOffset(new Vector2D(Mm(0.5), Length.Zero)).X.ToMillimeter(), Is.EqualTo(-4.5).Within(1e-9));

            // Plates stand side by side around the stage origin: a point on the right plate is found back.
            var onRight = wt.GetAbsolutePosition(wt.RightPlate, new PlatePos2D(3, 4));
            Assert.That(wt.GetPlateFromPos(onRight, out var platePos), Is.SameAs(wt.RightPlate));
            Assert.That((platePos.X.ToMillimeter(), platePos.Y.ToMillimeter()), Is.EqualTo((3.0, 4.0)).Within(1e-9));
            Assert.That(wt.GetPlateFromPos(new Pos2D(Mm(1000), Length.Zero, wt.StageCoordinates), out _), Is.Null);
        }
    }
}
