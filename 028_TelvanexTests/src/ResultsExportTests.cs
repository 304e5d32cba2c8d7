using System;
using System.IO;
using System.Linq;
using CurveAnalysisAPI;
using NUnit.Framework;
using Telvanex.Data;
using Telvanex.Export;
using Telvanex.ProjectViewer;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    /// <summary>
    /// Stored results as the media bar, the detailed views and the export formats take them.
    /// </summary>
    [TestFixture]
    public class ResultsExportTests
    {
        private string folder = "";

        [SetUp]
        public void SetUp()
        {
            folder = Path.Combine(Path.GetTempPath(), "telvanex-results-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        [TearDown]
        public void TearDown() => Directory.Delete(folder, true);

        private DBResultWrapper Reload(int id) => new DBResultWrapper { InnerResult = new DBConnector(folder, false).GetResultXml(id) };

        // Approach from 2 µm to -1 µm (contact at 0), retract back with a 0.05 V adhesion dip up to 0.2 µm;
        // offset 0.1 V, sensitivity 50 nm/V.
        private const double S = 5e-8, Offset = 0.1;

        private static AcqCol ForceCurve(AcqCol.Intentions intention)
        {
            var z = Enumerable.Range(0, 301).Select(i => 2e-6 - i * 1e-8).ToArray();
            var dFwd = z.Select(x => Offset + Math.Max(0, -x) / S).ToArray();
            var zBwd = z.Reverse().ToArray();
            var dBwd = zBwd.Select(x => Offset + (x < 0 ? -x / S : x < 2e-7 ? -0.05 * (1 - x / 2e-7) : 0)).ToArray();
            return new AcqCol(intention)
            {
                new AcqGrp(AcqGrp.TagFwd, new[] { new AcqDat("d", dFwd), new AcqDat("z", z) }, 100),
                new AcqGrp(AcqGrp.TagBwd, new[] { new AcqDat("d", dBwd), new AcqDat("z", zBwd) }, 100)
            };
        }

        [Test]
        public void StoredCollectionAndGroupGetTheTypeHintsThePresenterHandles()
        {
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            int groupId = helper.SaveEmptyGroup().Id;
            int curveId = helper.SaveResult(new SWResultWrapper { AcqCol = ForceCurve(AcqCol.Intentions.Curve) }, groupId, null).Id;

            DBResultWrapper group = Reload(groupId);
            group.LoadChilds();

            Assert.That(Reload(curveId).TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.AcqCol));
            Assert.That(group.TypeHint, Is.EqualTo(DBTypesExtension.ProtoResultType.Empty));
            Assert.That(group.Childs.Select(c => c.TypeHint), Is.EqualTo(new[] { DBTypesExtension.ProtoResultType.AcqCol }));
        }

        [Test]
        public void ScriptedSpectroscopyResultFindsItsExportFormat()
        {
            // The presenter registers the formats; the bot's script results are MultiMeasurementUnit collections.
            if (!ExportManager.ExportFormats.Any(x => x is SpecExportInfo))
                ExportManager.RegisterExportInfo(new SpecExportInfo());
            if (!ExportManager.ExportFormats.Any(x => x is ThermalExportInfo))
                ExportManager.RegisterExportInfo(new ThermalExportInfo());
            var helper = new ResultToDBHelper(new DBConnector(folder, false));
            int id = helper.SaveResult(new SWResultWrapper { AcqCol = ForceCurve(AcqCol.Intentions.MultiMeasurementUnit) }, null, null).Id;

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
            BetaResult result = wrapper.SubSample(CalcOptions.SubSampReal, 400, 300, ranges, PlotterStrings.Unit_Force_x, PlotterStrings.Unit_Force_y);

            SharpPoint start = result.sharpPoints.Single(p => p.name == TagDefinitions.Name_AdhesionStart);
            SharpPoint detachment = result.sharpPoints.Single(p => p.name == TagDefinitions.Name_Detachment);
            Assert.That(start.Xreal, Is.EqualTo(0).Within(3e-8));
            Assert.That(detachment.Xreal, Is.EqualTo(2e-7).Within(2e-8));
            Assert.That(start.pixelXraw, Is.LessThan(detachment.pixelXraw));
            Assert.That(result.sharpSubSampledCurves.SubSampOffsetB, Is.EqualTo(detachment.pixelYreal).Within(1));
        }

        /// <summary>
        /// Thermal noise of a cantilever: a resonator at f0 with quality q driven by white noise (volts).
        /// </summary>
        private static double[] Thermal(double rate, double f0, double q, int n, int seed)
        {
            var random = new Random(seed);
            double r = Math.Exp(-Math.PI * f0 / (q * rate)), c = 2 * r * Math.Cos(2 * Math.PI * f0 / rate);
            var y = new double[n];
            for (int i = 2; i < n; i++)
            {
                y[i] = c * y[i - 1] - r * r * y[i - 2] + 1e-4 * (random.NextDouble() - 0.5);
            }
            return y;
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
            var bound = new ComputableParameters { ProjSensitivity = Sensitivity.FromSI(5e-8) };

            var handed = new ComputableParameters(bound, fit);

            Assert.That(handed, Is.Not.SameAs(bound));
            Assert.That(handed.ResonanceFrequency.Value.ToHertz(), Is.EqualTo(60000).Within(1500));
            Assert.That(handed.QualityFactor, Is.EqualTo(30).Within(12));
            Assert.That(handed.ProjSpringConst, Is.Not.Null);
            Assert.That(handed.ProjSensitivity, Is.EqualTo(bound.ProjSensitivity));
        }
    }
}
