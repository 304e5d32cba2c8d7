/*
 * Tests the unit value types: arithmetic, conversion between coordinate systems, parsing and
 * formatting of unit strings, range checks on quantified values, asynchronous synchronisation with
 * a device, and XML serialisation. Positions are traced through a chain of translated coordinate
 * systems, and the expected numbers are sums of the offsets. The async test raises SynchRequired
 * and answers from another thread, so BlockingSet has to wait for SynchFromExtern.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using NUnit.Framework;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    [TestFixture]
    public class UnitsTests
    {
        [Test]
        public void UnitsComputeAndConvertPositionsBetweenCoordinateSystems()
        {
            // 1.5 mm plus 500 µm is 2000 µm, and dividing by 1 mm gives the plain number 2.
            var l = Length.FromMillimeter(1.5) + Length.FromMicrometer(500);
            Assert.That(l.ToMicrometer(), Is.EqualTo(2000).Within(1e-9));
            Assert.That(l / Length.FromMillimeter(1), Is.EqualTo(2).Within(1e-12));
            // Checks negation, comparison, and scaling by a number: 2000 µm / 4 equals 500 µm
            // exactly.
            Assert.That(-l < Length.Zero && l * 2 > l && l / 4 == Length.FromMicrometer(500), Is.True);
            // One millibar is 100 Pa, so 1.5 mbar is 150 Pa.
            Assert.That(Pressure.FromMillibar(1.5).ToPascal(), Is.EqualTo(150).Within(1e-9));
            Assert.That(Angle.FromDegrees(180).ToRadians(), Is.EqualTo(Math.PI).Within(1e-12));
            // Coerce clamps 5 s to the range's upper bound of 2 s.
            Assert.That(new Range<Time>(Time.FromSeconds(1), Time.FromSeconds(2)).Coerce(Time.FromSeconds(5)).ToSeconds(), Is.EqualTo(2));

            var stage = CoordinateSystem.CreateRoot("stage");
            var probe = stage.AddTranslatedChild(new Vector2D(Length.FromMillimeter(10), Length.FromMillimeter(-5)));
            var camera = probe.AddTranslatedChild(new Vector2D(Length.FromMillimeter(1), Length.FromMillimeter(1)));
            // The camera system sits at (11, -4) mm in stage coordinates: (10, -5) plus (1, 1).
            var p = new Pos2D(Length.FromMillimeter(2), Length.FromMillimeter(3), camera);

            var inStage = p.To(stage);
            // 2 + 1 + 10 = 13 and 3 + 1 - 5 = -1.
            Assert.That(inStage.X.ToMillimeter(), Is.EqualTo(13).Within(1e-9));
            Assert.That(inStage.Y.ToMillimeter(), Is.EqualTo(-1).Within(1e-9));
            Assert.That(stage.GetLocalPos(p).Equals(inStage), Is.True);
            var inProbe = inStage.To(probe);
            // Subtracting the probe offset from the stage position gives 13 - 10 = 3 and -1 + 5 =
            // 4.
            Assert.That(inProbe.X.ToMillimeter(), Is.EqualTo(3).Within(1e-9));
            Assert.That(inProbe.Y.ToMillimeter(), Is.EqualTo(4).Within(1e-9));
            // The stage position minus the camera origin (11, -4) gives back the local (2, 3).
            var fromCameraOrigin = inStage - camera.Origin;
            Assert.That(fromCameraOrigin.X.ToMillimeter(), Is.EqualTo(2).Within(1e-9));
            Assert.That(fromCameraOrigin.Y.ToMillimeter(), Is.EqualTo(3).Within(1e-9));
            // A root created separately shares no chain with the camera system, so the conversion
            // throws.
            Assert.That(() => p.To(CoordinateSystem.CreateRoot("other")), Throws.InvalidOperationException);
        }

        [Test]
        public void UnitStringsReadBackWhatTheyWriteAndRefuseMalformedText()
        {
            // The expected string uses an interpolated number, so the decimal separator follows
            // the current culture.
            Assert.That(Length.FromMicrometer(12.5).ToUnitString(), Is.EqualTo($"{12.5} µm"));
            Assert.That(Length.FromUnitString(Length.FromMillimeter(-3.25).ToUnitString()).ToMillimeter(), Is.EqualTo(-3.25).Within(1e-12));
            // Parsing accepts a value with no space before the unit and "um" written in place of
            // "µm".
            Assert.That(Length.FromUnitString("7um").ToMicrometer(), Is.EqualTo(7).Within(1e-9));
            // The pressure is written in pascal and read back as 20 mbar, so parsing takes the
            // unit from the string.
            Assert.That(Pressure.FromUnitString(Pressure.FromMillibar(20).ToUnitString(Pressure.PressureUnits.Pascal)).ToMillibar(), Is.EqualTo(20).Within(1e-9));
            Assert.That(Velocity.FromUnitString(Velocity.FromDistance(Length.FromMillimeter(2)).ToUnitString()).ToDistancePerSecond().ToMillimeter(), Is.EqualTo(2).Within(1e-12));
            Assert.That(Frequency.FromUnitString(Frequency.FromKHertz(32).ToUnitString()).ToHertz(), Is.EqualTo(32000).Within(1e-6));
            Assert.That(Angle.FromUnitString(Angle.FromDegrees(45).ToUnitString(Angle.AngleUnits.Degree)).ToDegrees(), Is.EqualTo(45).Within(1e-9));

            // The round trip keeps the absolute flag: without it the value is relative, and with
            // true it is absolute.
            var relative = Deflection.FromUnitString(new Deflection(0.02).ToUnitString());
            var absolute = Deflection.FromUnitString(new Deflection(0.5, true).ToUnitString());
            Assert.That(relative.IsAbsolute, Is.False);
            Assert.That(relative.ToVolts(), Is.EqualTo(0.02).Within(1e-12));
            Assert.That(absolute.IsAbsolute, Is.True);
            Assert.That(absolute.ToVolts(), Is.EqualTo(0.5));

            // An unknown unit or a bare unit sign makes TryParse return false, while
            // FromUnitString throws a FormatException for a non-numeric value.
            Assert.That(Length.TryParse("12 furlongs", out _), Is.False);
            Assert.That(Percentage.TryParse("%", out _), Is.False);
            Assert.That(() => Pressure.FromUnitString("high mbar"), Throws.TypeOf<FormatException>());
        }

        [Test]
        public void ValueOutsideItsRangeIsReportedAndTheOldValueKept()
        {
            // The allowed range is 0 to 200 µm and the start value is 50 µm.
            var qv = new QuantifiedValueLength("Retraction", Length.FromMicrometer(50), new Range<Length>(Length.Zero, Length.FromMicrometer(200)));

            // 1 mm is 1000 µm, which is outside the range, so the indexer reports an error for
            // Value and the stored 50 µm stays.
            qv.Value = "1 mm";
            Assert.That(qv[nameof(qv.Value)], Is.Not.Null);
            Assert.That(qv.QuantifiedValue.ToMicrometer(), Is.EqualTo(50).Within(1e-9));

            // Text that does not parse sets Error, and the value again stays unchanged.
            qv.Value = "fifty";
            Assert.That(qv.Error, Is.Not.Null);
            Assert.That(qv.QuantifiedValue.ToMicrometer(), Is.EqualTo(50).Within(1e-9));

            // A valid value clears the error for Value and is stored.
            qv.Value = "100 µm";
            Assert.That(qv[nameof(qv.Value)], Is.Null);
            Assert.That(qv.QuantifiedValue.ToMicrometer(), Is.EqualTo(100).Within(1e-9));
        }

        [Test]
        public void AsyncValueIsBusyUntilTheDeviceReportsBack()
        {
            var gain = new QuantifiedValueType<int>("Gain", 1, new Range<int>(0, 10), SynchStrategies.Async);
            int requested = -1;
            bool busyWhileRequested = false;
            // The handler runs with the requested value while IsBusy is true. It answers from a
            // worker thread after 50 ms.
            gain.SynchRequired += v =>
            {
                requested = v;
                busyWhileRequested = gain.IsBusy;
                // The device takes a moment and settles on a neighbouring value.
                Task.Run(() =>
                {
                    Thread.Sleep(50);
                    gain.SynchFromExtern(v - 1);
                });
            };

            // The assertions below run without waiting, so they rely on BlockingSet returning only
            // after the reply has been received.
            gain.BlockingSet(5, 5000);

            Assert.That(requested, Is.EqualTo(5));
            Assert.That(busyWhileRequested, Is.True);
            // The value kept is the device's 4, not the requested 5.
            Assert.That(gain.QuantifiedValue, Is.EqualTo(4));
            Assert.That(gain.IsBusy, Is.False);
        }

        [Test]
        public void QuantifiedValueWrittenToXmlReadsBack()
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb))
            {
                // Serialize writes both the title and the value, and a negative pressure checks
                // that the sign survives the round trip.
                new QuantifiedValuePressure("Idle pressure", Pressure.FromMillibar(-12.5)).Serialize(writer);
            }

            using var reader = XmlReader.Create(new StringReader(sb.ToString()));
            var back = QuantifiedValuePressure.Deserialize(reader);

            Assert.That(back.Title, Is.EqualTo("Idle pressure"));
            Assert.That(back.QuantifiedValue.ToMillibar(), Is.EqualTo(-12.5).Within(1e-9));
        }
    }
}
