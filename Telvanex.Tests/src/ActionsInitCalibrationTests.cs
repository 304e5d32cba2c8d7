using System.Linq;
using System.Text;
using NUnit.Framework;
using Telvanex.Actions.MountCantilever;
using Telvanex.Base.Plates;
using Telvanex.Classes;
using Telvanex.Drivers;
using Telvanex.Settings;

namespace Telvanex.Tests
{
    /// <summary>
    /// Initialization, probe mounting and calibration: the plates the actions find and the probe they take over.
    /// </summary>
    [TestFixture]
    public class ActionsInitCalibrationTests
    {
        /// <summary>
        /// The probe holder shipped with the program opens as a probe plate whose probes are its points.
        /// </summary>
        [Test]
        public void LoaderGivesAProbePlateForAProbePlateFile()
        {
            var loader = new PlateLoader();
            Assert.That(loader.Init(), Is.Empty);

            var holder = loader.RightPlates.Single(p => p.Name == "Probe Holder");

            Assert.That(holder, Is.InstanceOf<ProbePlate>());
            var probes = ((ProbePlate)holder).Probes.ToList();
            Assert.That(probes.Select(p => p.Tag), Is.EqualTo(new[] { "Holder 1", "Holder 2", "Holder 3", "Holder 4" }));
            Assert.That(probes.Select(p => (p.ProbeCenter.X.ToMillimeter(), p.ProbeCenter.Y.ToMillimeter())),
                        Is.EqualTo(new[] { (26.38, 42.74), (51.38, 42.74), (76.38, 42.74), (101.38, 42.74) }).Within(1e-9));
        }

        /// <summary>
        /// The default plates of a new machine's plate settings are both shipped and distinct: the
        /// printing chamber on the left, the probe holder on the right.
        /// </summary>
        [Test]
        public void ShippedPlatesGiveDistinctDefaultsOnEachSide()
        {
            var loader = new PlateLoader();
            Assert.That(loader.Init(), Is.Empty);
            var settings = new PlateSettingsV1();

            var left = loader.LeftPlates.Single(p => p.Name == settings.LeftPlateName);
            var right = loader.RightPlates.Single(p => p.Name == settings.RightPlateName);

            Assert.That(left, Is.Not.SameAs(right));
            Assert.That(left.IsPrintingChamberPlate, Is.True);
        }

        /// <summary>
        /// A version-2 barcode carries no length or width, so the probe it gives sets none and the
        /// active cantilever keeps its own.
        /// </summary>
        [Test]
        public void VersionTwoBarcodeLeavesLengthAndWidthAsTheyWere()
        {
            var vm = new ConfigureCantileverVM(null, true, () => new string[0], _ => null, new CantileverSettings(), new PrintPropertiesStore(), null);

            vm.OnBarcodeScanned(new CantileverBarcodeV1(Encoding.ASCII.GetBytes("2<WAFER-01<T77<4321<300<LOT9<2024-05-01<")));

            Assert.That(vm.SelectedAfmCantilever.Length, Is.Null);
            Assert.That(vm.SelectedAfmCantilever.Width, Is.Null);
            Assert.That(vm.SelectedAfmCantilever.Select(v => v.Title), Is.EqualTo(new[] { "Type", "Iontip ID", "Serial Number" }));
        }
    }
}
