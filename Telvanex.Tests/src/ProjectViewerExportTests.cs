/*
 * Tests of result export and curve analysis built on synthetic data: force curves with a known
 * sensitivity, offset and adhesion dip, and thermal-noise sweeps of a resonator with a known
 * frequency and quality factor. Each result is stored through ResultToDBHelper in a per-test temp
 * folder and reloaded as a DBResultWrapper. It then goes to the thermal, spectroscopy or group
 * export, or to CurveAnalyzerWrapper, and the tests compare the outputs with those known inputs.
 * Export files are named from a base name plus a suffix and land in the same folder.
 * ExportManager's registry is static, so formats are registered only when none of that type is
 * present yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CurveAnalysisAPI;
using NUnit.Framework;
using Telvanex.Controls.Dialogs;
using Telvanex.Data;
using Telvanex.Export;
using Telvanex.ProjectViewer;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    [TestFixture]
    public class ProjectViewerExportTests
    {
        private string folder = "";

        [SetUp]
        public void SetUp()
        {
            folder = Path.Combine(Path.GetTempPath(), "telvanex-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The recursive delete also removes subfolders the group export creates.
        /// </summary>
        [TearDown]
        public void TearDown() => Directory.Delete(folder, true);

        /// <summary>
        /// Thermal noise of a cantilever: a resonator at f0 with quality q driven by white noise (volts).
        /// </summary>
        private static double[] Thermal(double rate, double f0, double q, int n, int seed)
        {
            // A fixed seed makes every sweep reproducible, and different seeds give the groups
            // independent noise.
            var random = new Random(seed);
            // This is a two-pole resonator with pole radius r and pole angle 2π·f0/rate, giving a
            // bandwidth of about f0/q. For example, rate 1e6, f0 60000 and q 30 give r =
            // exp(-0.00628) ≈ 0.9937 and c ≈ 2 · 0.9937 · 0.9298 ≈ 1.848.
            double r = Math.Exp(-Math.PI * f0 / (q * rate)), c = 2 * r * Math.Cos(2 * Math.PI * f0 / rate);
            var y = new double[n];
            // The loop starts at 2 because each sample needs the two before it; y[0] and y[1] stay
            // zero.
            for (int i = 2; i < n; i++)
            {
                // The driving noise is uniform in ±5e-5.
                y[i] = c * y[i - 1] - r * r * y[i - 2] + 1e-4 * (random.NextDouble() - 0.5);
            }
            return y;
        }

        private DBResultWrapper Store(AcqCol col)
        {
            // The result is saved through one connector and read back through a second, so each
            // test works on what was persisted.
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            int id = helper.SaveResult(new SWResultWrapper { AcqCol = col }, null, null).Id;
            return new DBResultWrapper { InnerResult = new DBConnector(folder, false).GetResultXml(id) };
        }

        private static double HeaderValue(string file, string name) =>
            double.Parse(File.ReadLines(file).First(l => l.StartsWith("#" + name)).Split(',')[1]);

        [Test]
        public void ThermalTuningOfAStoredSweepExportsTablesAndPlots()
        {
            var sweep = new AcqCol(AcqCol.Intentions.Sweep);
            for (int i = 0; i < 3; i++)
            {
                // Each group holds 1 << 15 = 32768 samples at 1 MHz, from seeds 0, 1 and 2.
                sweep.Add(new AcqGrp(AcqGrp.TagFreqSweep, new[] { new AcqDat("d", Thermal(1e6, 60000, 30, 1 << 15, i)) }, 1e6));
            }
            var export = new ThermalExportInfo { IsExportActive = true };
            export.ThermalOps = ThermalExportOptions.Samples | ThermalExportOptions.Spectrum | ThermalExportOptions.Fit | ThermalExportOptions.SpectrumSvg | ThermalExportOptions.FitSvg;

            export.Export(Store(sweep), folder, "tune");

            string F(string suffix) => Path.Combine(folder, "tune" + suffix);
            Assert.That(File.Exists(F(".sample3.csv")) && File.Exists(F(".spectrum.csv")), Is.True);
            // A tolerance of 1500 Hz is 2.5 % of 60 kHz; Q may be off by up to 12 around 30.
            Assert.That(HeaderValue(F(".fit.csv"), "Resonance frequency"), Is.EqualTo(60000).Within(1500));
            Assert.That(HeaderValue(F(".fit.csv"), "Quality factor"), Is.EqualTo(30).Within(12));
            Assert.That(HeaderValue(F(".fit.csv"), "Spring constant"), Is.InRange(0.05, 50));
            Assert.That(File.ReadAllText(F(".spectrum.svg")), Does.Contain("<polyline").And.EndsWith("</svg>" + System.Environment.NewLine));
            Assert.That(File.ReadAllText(F(".fit.svg")), Does.Contain("Lorentzian fit"));
        }

        [Test]
        public void ThermalExportRefusesInvalidFieldsAndOtherResults()
        {
            var curve = new AcqCol(AcqCol.Intentions.Curve) { new AcqGrp(AcqGrp.TagFwd, new[] { new AcqDat("z", new[] { 0.0 }), new AcqDat("d", new[] { 0.0 }) }, 100) };
            var export = new ThermalExportInfo { IsExportActive = true };
            var result = Store(curve);
            Assert.That(export.SupportsType(result), Is.False);
            // A curve result is not a thermal sweep, so Export throws instead of writing files.
            Assert.Throws<ArgumentException>(() => export.Export(result, folder, "x"));

            // A length of 500 is rejected and 150 is accepted; setting the valid value clears
            // HasErrors again.
            export.CantLength = 500;
            Assert.That(export.HasErrors, Is.True);
            export.CantLength = 150;
            Assert.That(export.HasErrors, Is.False);
        }

        // Approach from 2 µm to -1 µm (contact at 0), retract back with a 0.05 V adhesion dip; offset 0.1 V,
        // sensitivity 50 nm/V.
        private const double S = 5e-8, Offset = 0.1;

        private static AcqCol ForceCurve(AcqCol.Intentions intention = AcqCol.Intentions.Curve)
        {
            // There are 301 heights from 2e-6 m down to -1e-6 m in 1e-8 m steps; index 200 is z =
            // 0, the contact point.
            var z = Enumerable.Range(0, 301).Select(i => 2e-6 - i * 1e-8).ToArray();
            // Below contact, deflection rises by 1/S volts per metre: at z = -1e-6 this gives 0.1
            // + 20 = 20.1 V.
            var dFwd = z.Select(x => Offset + Math.Max(0, -x) / S).ToArray();
            var zBwd = z.Reverse().ToArray();
            // On retract, heights from 0 to 2e-7 m carry a dip that starts at -0.05 V at z = 0 and
            // falls linearly to 0 at 2e-7 m; the dip models adhesion before the tip detaches.
            var dBwd = zBwd.Select(x => Offset + (x < 0 ? -x / S : x < 2e-7 ? -0.05 * (1 - x / 2e-7) : 0)).ToArray();
            return new AcqCol(intention)
            {
                new AcqGrp(AcqGrp.TagFwd, new[] { new AcqDat("z", z), new AcqDat("d", dFwd) }, 100),
                new AcqGrp(AcqGrp.TagBwd, new[] { new AcqDat("z", zBwd), new AcqDat("d", dBwd) }, 100)
            };
        }

        [Test]
        public void SpectroscopyExportWritesTablesAndPlots()
        {
            var export = new SpecExportInfo { IsExportActive = true, RefSpringConstant = 0.2 };
            export.SpecOps = SpecExportOptions.Time | SpecExportOptions.Adhesion | SpecExportOptions.TimeSvg | SpecExportOptions.RawSvg;
            export.Export(Store(ForceCurve()), folder, "spec");

            string F(string suffix) => Path.Combine(folder, "spec" + suffix);
            // The expected count encodes two phases of 301 samples each, plus four file header
            // lines and three lines per phase.
            Assert.That(File.ReadLines(F(".time.csv")).Count(), Is.EqualTo(4 + 2 * (3 + 301)));
            // The expected adhesion force is 0.2 × 0.05 × 5e-8 = 5e-10, with a 10 % tolerance.
            Assert.That(HeaderValue(F(".adhesion.csv"), "Adhesion force"), Is.EqualTo(0.2 * 0.05 * S).Within(5e-11));
            Assert.That(File.ReadAllText(F(".raw.svg")), Does.Contain("Approach").And.Contain("Retract"));
            Assert.That(File.ReadAllText(F(".time.svg")), Does.Contain("Height above sample"));

            // Without a retract phase there is no force curve: the plot file holds a note instead.
            var approachOnly = new AcqCol(AcqCol.Intentions.Curve) { ForceCurve().First() };
            // The first group of ForceCurve is the approach, so this collection has no retract
            // phase.
            export.SpecOps = SpecExportOptions.RawSvg;
            export.Export(Store(approachOnly), folder, "fwd");
            Assert.That(File.ReadAllText(Path.Combine(folder, "fwd.raw.svg")), Does.StartWith("Insufficient data"));
        }

        [Test]
        public void ForceCurveGivesSensitivityAndAdhesion()
        {
            bool forceCapable = false;
            using var wrapper = new CurveAnalyzerWrapper();
            // LoadTXYPhase reports through the ref flag whether the data allow force analysis.
            wrapper.LoadFromSharpAndInitCpp(HelperFunctions.LoadTXYPhase(ForceCurve(), ref forceCapable));

            var meta = wrapper.Calculate(CalcOptions.Sens, null, 0.2, "mm", "mV").sharpMetaData;

            Assert.That(forceCapable, Is.True);
            Assert.That(meta.sharpSensitivity, Is.EqualTo(S).Within(1e-10));
            Assert.That(meta.sharpOffsetB, Is.EqualTo(Offset).Within(0.01));
            Assert.That(meta.sharpAdhesionForce, Is.EqualTo(0.2 * 0.05 * S).Within(5e-11));
            // The interval matches the 2e-7 m width of the adhesion dip.
            Assert.That(meta.sharpAdhesionInterval, Is.EqualTo(2e-7).Within(2e-8));
            // Past contact (z < 0) the tip rests on the sample: its position-corrected height is the contact height.
            var approach = wrapper.GetData(CalcOptions.Force).sharpPhaseList.SharpSpec.First(p => p.phaseName == TagDefinitions.Phase_Fwd);
            // Skip(201) leaves indices 201 to 300, every one with z below zero.
            Assert.That(approach.xValues.Skip(201), Is.All.EqualTo(0).Within(1e-12));
        }

        [Test]
        public void ThermalFitGivesBackTheResonanceOfAHighQualityFactor()
        {
            // Four seconds of a resonator at 60 kHz with Q 300; white noise has no resonance.
            var sweep = new AcqCol(AcqCol.Intentions.Sweep);
            // The noise collection holds uniform random samples with no resonance, so the fit on
            // it should fail.
            var noise = new AcqCol(AcqCol.Intentions.Sweep);
            var random = new Random(0);
            for (int i = 0; i < 4; i++)
            {
                // Four groups of 2^20 samples at 1 MHz give about 4.19 s of data; a Q of 300 at 60
                // kHz gives a 200 Hz bandwidth, so long records are needed to resolve the peak.
                sweep.Add(new AcqGrp(AcqGrp.TagFreqSweep, new[] { new AcqDat("d", Thermal(1e6, 60000, 300, 1 << 20, i)) }, 1e6));
                noise.Add(new AcqGrp(AcqGrp.TagFreqSweep, new[] { new AcqDat("d", Enumerable.Range(0, 1 << 15).Select(_ => random.NextDouble()).ToArray()) }, 1e6));
            }
            using var wrapper = new CurveAnalyzerWrapper();
            wrapper.LoadFromSharpAndInitCpp(HelperFunctions.LoadSweepPhase(sweep));

            var fit = wrapper.Thermal(new SharpTuningParameters(36e-6, 200e-6, 295, 101500, SharpTuningEnvironment.Air), PlotterStrings.Unit_Thermal_x, PlotterStrings.Unit_Thermal_y).sharpMetaData;

            // 0.1 % of 60 kHz is ±60 Hz, and 5 % of a Q of 300 is ±15.
            Assert.That(fit.sharpResonantFreq, Is.EqualTo(60000).Within(0.1).Percent);
            Assert.That(fit.sharpQualityFactor, Is.EqualTo(300).Within(5).Percent);
            // Sader's k of this beam in air at 295 K, 60 kHz and Q 300 (its hydrodynamic function with exact Bessel functions).
            Assert.That(fit.sharpSpringConstant, Is.EqualTo(2.806).Within(5).Percent);
            new ThermalExportInfo { IsExportActive = true, ThermalOps = ThermalExportOptions.Fit }.Export(Store(noise), folder, "noise");
            // The failed fit is written into the file as a message rather than raised.
            Assert.That(File.ReadAllText(Path.Combine(folder, "noise.fit.csv")), Does.Contain("could not be computed"));
        }

        private DBResultWrapper Reload(int id) => new DBResultWrapper { InnerResult = new DBConnector(folder, false).GetResultXml(id) };

        [Test]
        public void StoredCollectionAndGroupGetTheTypeHintsThePresenterHandles()
        {
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            int groupId = helper.SaveEmptyGroup().Id;
            // The curve is saved with the group's id, which makes it the group's child.
            int curveId = helper.SaveResult(new SWResultWrapper { AcqCol = ForceCurve(AcqCol.Intentions.Curve) }, groupId, null).Id;

            DBResultWrapper group = Reload(groupId);
            // Childs is filled only after LoadChilds, so the child type hints can be read only
            // after this call.
            group.LoadChilds();

            Assert.That(Reload(curveId).TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.AcqCol));
            Assert.That(group.TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.Empty));
            Assert.That(group.Childs.Select(c => c.TypeHint), Is.EqualTo(new[] { DBTypesExtension.ProtoResultType.AcqCol }));
        }

        [Test]
        public void GroupExportWritesEachChildsFiles()
        {
            // As the export dialog does: each child goes to the registered format that supports it.
            var spec = ExportManager.ExportFormats.OfType<SpecExportInfo>().FirstOrDefault();
            // The registered instance is shared and reused, so the settings set below also stay on
            // it for other tests.
            if (spec == null)
                ExportManager.RegisterExportInfo(spec = new SpecExportInfo());
            spec.IsExportActive = true;
            spec.SpecOps = SpecExportOptions.Time;
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            int groupId = helper.SaveEmptyGroup().Id;
            int[] ids = Enumerable.Range(0, 2).Select(_ => helper.SaveResult(new SWResultWrapper { AcqCol = ForceCurve() }, groupId, null).Id).ToArray();

            new GroupExportInfo().Export(Reload(groupId), folder, "group");

            // Group export writes each child into a Group{groupId} subfolder, under the child's id
            // plus the format's suffix.
            Assert.That(ids.Select(id => File.Exists(Path.Combine(folder, $"Group{groupId}", $"{id}.time.csv"))), Is.All.True);
        }

        [Test]
        public void ScriptedSpectroscopyResultFindsItsExportFormat()
        {
            // The presenter registers the formats; the bot's script results are MultiMeasurementUnit collections.
            if (!ExportManager.ExportFormats.Any(x => x is SpecExportInfo))
                ExportManager.RegisterExportInfo(new SpecExportInfo());
            // The checks keep repeated runs from registering the same format twice.
            if (!ExportManager.ExportFormats.Any(x => x is ThermalExportInfo))
                ExportManager.RegisterExportInfo(new ThermalExportInfo());
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            int id = helper.SaveResult(new SWResultWrapper { AcqCol = ForceCurve(AcqCol.Intentions.MultiMeasurementUnit) }, null, null).Id;

            // A MultiMeasurementUnit collection still resolves to the spectroscopy format, not the
            // thermal one.
            Assert.That(ExportManager.GetSupportingExportInfo(Reload(id)), Is.InstanceOf<SpecExportInfo>());
        }

        [Test]
        public void ForceCurveYieldsAdhesionStartAndDetachment()
        {
            bool forceCapable = false;
            using var wrapper = new CurveAnalyzerWrapper();
            wrapper.LoadFromSharpAndInitCpp(HelperFunctions.LoadTXYPhase(ForceCurve(AcqCol.Intentions.Curve), ref forceCapable));

            // As the curve plotter does: the force analysis, then the position-corrected view in its range.
            var ranges = wrapper.Calculate(CalcOptions.SubSampRaw, null, 0.2, PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y).sharpPlotRangesList;
            // The plot ranges from the force analysis feed the subsampling of the
            // position-corrected view.
            BetaResult result = wrapper.SubSample(CalcOptions.SubSampReal, 400, 300, ranges, PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y);

            SharpPoint start = result.sharpPoints.Single(p => p.name == TagDefinitions.Name_AdhesionStart);
            SharpPoint detachment = result.sharpPoints.Single(p => p.name == TagDefinitions.Name_Detachment);
            // Adhesion starts at contact (z = 0), where the dip is deepest, and detachment comes
            // at 2e-7 m, where the dip returns to the offset.
            Assert.That(start.Xreal, Is.EqualTo(0).Within(3e-8));
            Assert.That(detachment.Xreal, Is.EqualTo(2e-7).Within(2e-8));
            // Start lies left of detachment in raw pixel coordinates as well.
            Assert.That(start.pixelXraw, Is.LessThan(detachment.pixelXraw));
            // The offset line sits within one pixel of the detachment point's real-view height,
            // since past the dip the deflection equals the offset.
            Assert.That(result.sharpSubSampledCurves.SubSampOffsetB, Is.EqualTo(detachment.pixelYreal).Within(1));
        }

        /// <summary>
        /// The presenter's view model can't be made here (its plot contents touch WPF brushes): this follows the
        /// sweep plotter's step before the binding, the fit of the sweep's phases going into a new parameters
        /// object, which the binding hands to the view model (the same object would raise no change).
        /// </summary>
        [Test]
        public void SweepFitGoesToTheViewModelAsNewParameters()
        {
            var sweep = new AcqCol(AcqCol.Intentions.Sweep);
            for (int i = 0; i < 3; i++)
            {
                sweep.Add(new AcqGrp(AcqGrp.TagFreqSweep, new[] { new AcqDat("d", Thermal(1e6, 60000, 30, 1 << 15, i)) }, 1e6));
            }
            using var wrapper = new CurveAnalyzerWrapper();
            wrapper.LoadFromSharpAndInitCpp(HelperFunctions.LoadSweepPhase(sweep));
            var fit = wrapper.Thermal(new SharpTuningParameters(36e-6, 200e-6, 295, 101500, SharpTuningEnvironment.Air), PlotterStrings.Unit_Thermal_x, PlotterStrings.Unit_Thermal_y).sharpMetaData;
            // The bound object carries only a sensitivity, which is the value the combined object
            // must keep.
            var bound = new ComputableParameters { ProjSensitivity = Sensitivity.FromSI(5e-8) };

            // Building from the bound object and the fit gives a new instance, so a
            // property-change binding sees a changed value.
            var handed = new ComputableParameters(bound, fit);

            Assert.That(handed, Is.Not.SameAs(bound));
            Assert.That(handed.ResonanceFrequency.Value.ToHertz(), Is.EqualTo(60000).Within(1500));
            Assert.That(handed.QualityFactor, Is.EqualTo(30).Within(12));
            Assert.That(handed.ProjSpringConst, Is.Not.Null);
            // The fit leaves the user's sensitivity untouched and takes only the resonance,
            // quality factor and spring constant from the sweep.
            Assert.That(handed.ProjSensitivity, Is.EqualTo(bound.ProjSensitivity));
        }
    }
}
