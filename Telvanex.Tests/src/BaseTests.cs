/*
 * Tests for three small base pieces: ModelRule recomputation and its change events, the size bound
 * of LogItemCollection, and the error function together with the tip calibration volume formulas.
 */
using System;
using NUnit.Framework;
using Telvanex.LogCollection.Model;
using Telvanex.ModelChangedNotifier;
using Telvanex.TipCalibration;

namespace Telvanex.Tests
{
    [TestFixture]
    public class BaseTests
    {
        [Test]
        public void ModelRuleRecomputesOnlyAfterAnInputChanged()
        {
            var a = new ModelValue<int>("a", 1);
            var b = new ModelValue<int>("b", 2);
            var unrelated = new ModelValue<int>("unrelated");
            var runs = 0;
            // runs counts how often the rule body is evaluated, so the assertions can tell a
            // cached result from a recomputation.
            var sum = new ModelRule<int>("sum", () => { runs++; return a.Get() + b.Get(); });
            var changes = 0;
            sum.ValueChanged += (_, _) => changes++;

            Assert.That(sum.Get(), Is.EqualTo(3));
            Assert.That(sum.Get(), Is.EqualTo(3));
            unrelated.Set(5);
            a.Set(1); // same value: no change
            Assert.That(sum.Get(), Is.EqualTo(3));
            // Two Gets, a change to an unrelated value and a Set to the same value leave one run
            // and no ValueChanged event.
            Assert.That((runs, changes), Is.EqualTo((1, 0)));

            a.Set(10);
            Assert.That(changes, Is.EqualTo(1));
            Assert.That(sum.Get(), Is.EqualTo(12));
            b.Set(3);
            Assert.That(sum.Get(), Is.EqualTo(13));
            // a.Set(10) raises ValueChanged before any Get; the sums are 10+2=12 and then 10+3=13,
            // giving three runs and two changes in all.
            Assert.That((runs, changes), Is.EqualTo((3, 2)));
        }

        [Test]
        public void LogItemCollectionDropsTheOldestItemAtItsBound()
        {
            // With a bound of 2, adding the third item drops "one" and leaves "two" at index 0.
            var log = new LogItemCollection(2);
            foreach (var message in new[] { "one", "two", "three" })
                log.Add(new LogItem(DateTime.Now, message));

            Assert.That(log, Has.Count.EqualTo(2));
            Assert.That(log[0].Message, Is.EqualTo("two"));
            Assert.That(log[1].Message, Is.EqualTo("three"));
        }

        [Test]
        public void ErfAndTipCalibrationVolume()
        {
            var math = new MathLib.MathLib();
            Assert.That(math.Erf(0), Is.EqualTo(0).Within(1e-7));
            Assert.That(math.Erf(1), Is.EqualTo(0.8427007929).Within(1e-6));
            Assert.That(math.Erf(-0.5), Is.EqualTo(-0.5204998778).Within(1e-6));

            var tip = new TipCalibrationProtectedLogic();
            // Vx = 2 * 1 + 1 = 3; Vz = 1 * (erf(3^1 - 3) + 1) = 1; d = sqrt(4 * Vx / (pi * Vz)).
            var calibration = new[] { 2.0, 1.0, 1.0, 1.0, -3.0 };
            Assert.That(tip.Volume(1.0, calibration), Is.EqualTo(3.0));
            var vzd = tip.Vzd(calibration, new[] { 1.0 });
            // For the single input 1.0, vzd[1] holds Vz and vzd[2] the diameter, sqrt(4*3/pi),
            // which is sqrt(12/pi).
            Assert.That(vzd[1][0], Is.EqualTo(1.0).Within(1e-6));
            Assert.That(vzd[2][0], Is.EqualTo(Math.Sqrt(12 / Math.PI)).Within(1e-6));
        }
    }
}
