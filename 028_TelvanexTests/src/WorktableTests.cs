using NUnit.Framework;
using Telvanex.Base.Plates;
using Telvanex.Devices;
using Telvanex.Drivers;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// Coordinate systems of the worktable with the bot on the simulated controller.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public class WorktableTests
    {
        private static Length Mm(double mm) => Length.FromMillimeter(mm);

        [Test]
        public void TipGoesToAWorktablePointThroughTheProbeOffset()
        {
            BotDriver.UseSimulatedBackend = true;
            var bot = new Bot(SoftwareFlavor.None, null);
            try
            {
                var wt = new Worktable.Worktable(null);
                bot.Connect(ex => { }, false, wt);
                bot.Initialize();
                bot.InitializeStage();
                wt.SetupCoordinateSystems(bot.CoordinateSystem);
                wt.SetProbeOffset(new Vector2D(Mm(1), Mm(2)));
                wt.Init();

                var target = new Pos2D(Mm(10), Mm(20), wt.StageCoordinates);
                BotChauffeur.TipToXY(bot, wt, target);

                var stage = bot.GetCurrentStagePos();
                Assert.That((stage.X.ToMillimeter(), stage.Y.ToMillimeter()), Is.EqualTo((9.0, 18.0)).Within(1e-6));
                var tip = wt.GetCurrentPositionBelow(wt.ProbeCoordinates, bot).ToXY().To(wt.StageCoordinates);
                Assert.That((tip.X.ToMillimeter(), tip.Y.ToMillimeter()), Is.EqualTo((10.0, 20.0)).Within(1e-6));

                // Plates stand side by side around the stage origin; a point on the right plate is found back.
                var onRight = wt.GetAbsolutePosition(wt.RightPlate, new PlatePos2D(3, 4));
                Assert.That(wt.GetPlateFromPos(onRight, out var platePos), Is.SameAs(wt.RightPlate));
                Assert.That((platePos.X.ToMillimeter(), platePos.Y.ToMillimeter()), Is.EqualTo((3.0, 4.0)).Within(1e-6));
                Assert.That(wt.GetPlateFromPos(new Pos2D(Mm(1000), Length.Zero, wt.StageCoordinates), out _), Is.Null);
            }
            finally
            {
                bot.Dispose();
                BotDriver.UseSimulatedBackend = false;
            }
        }
    }
}
