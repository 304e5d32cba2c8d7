using System;
using System.Linq;
using NUnit.Framework;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;

namespace Telvanex.Tests
{
    /// <summary>
    /// The tools' work below their views: the wash sequence's pressure and the substrate tool's reset.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public class ToolsTests
    {
        /// <summary>
        /// The pressure controller's driver is found by discovery (SollaNo and ZalneVik live in
        /// namespaces under Telvanex.Drivers) and chosen by the layout's default version, as
        /// PressureController.Init does; a wash step's pressure is what the controller then holds.
        /// </summary>
        [Test]
        public void WashStepPressureReachesTheDiscoveredPressureController()
        {
            var drivers = DllLoader.LoadDrivers<IPressureControllerDriver>();
            Assert.That(drivers.Select(d => d.GetVersionOfPressureController()), Is.EquivalentTo(new[] { "MFCS2", "MFCS3" }));
            using var pctrl = drivers.Single(d => d.GetVersionOfPressureController() == "MFCS2");
            var step = new WashToolVM.WashStep(new QuantifiedValuePressure("Pressure", Pressure.FromMillibar(200)),
                new QuantifiedValueTime("Duration", Time.FromSeconds(1)), null, null, PlateLocation.Right);

            pctrl.Connect();
            pctrl.ApplyPressure(step.Pressure.QuantifiedValue);
            pctrl.LoadCurrentPressure(out var pressure, out _, out _);

            Assert.That(pressure.ToMillibar(), Is.EqualTo(200));
        }

        /// <summary>
        /// After an alignment moved and turned the substrate frame, "reset origin" puts it back on
        /// the configured substrate offset (not on the stage origin) with no angle.
        /// </summary>
        [Test]
        public void ResetOriginReturnsToTheConfiguredSubstrateOffset()
        {
            var configured = Bot.BotSettingsV1.CreateDefault(SoftwareFlavor.None).SubstrateCoordinateOffset;
            var wt = new Worktable.Worktable(null);
            wt.SetupCoordinateSystems(CoordinateSystem.CreateRoot("stage"));
            wt.SetSubstrateOffsetAndAngle(configured, Angle.FromDegrees(0), true);
            wt.SetDefaultSubstrateOffsetAndAngle(configured, Angle.FromDegrees(0), true);
            var stageControl = new StageControl(null, null, wt, null, new FunctionsToShareBetweenComponents(), null);

            stageControl.SetNewRootCoordinatesAngle(new Pos2D(Length.FromMillimeter(5), Length.FromMillimeter(7), wt.StageCoordinates),
                new Pos2D(Length.Zero, Length.Zero, wt.SubstrateCoordinates), Angle.FromDegrees(2));
            Assert.That(wt.GetSubstrateOriginInStage().X.ToMillimeter(), Is.EqualTo(5).Within(1e-9));
            stageControl.ResetOriginCmd.Execute(null);

            var origin = wt.GetSubstrateOriginInStage();
            Assert.That((origin.X.ToMillimeter(), origin.Y.ToMillimeter()), Is.EqualTo((configured.X.ToMillimeter(), configured.Y.ToMillimeter())).Within(1e-9));
            Assert.That(wt.AngleSetInStageControl.ToDegrees(), Is.EqualTo(0));
        }
    }
}
