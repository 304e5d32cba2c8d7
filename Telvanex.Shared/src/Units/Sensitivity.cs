/*
 * Holds a sensitivity as one double in meters per volt, with factories and getters for millimeters
 * and micrometers per volt. Arithmetic and comparison all work on the stored SI value.
 * ToUnitString chooses m/V, mm/V, µm/V or nm/V from the value's magnitude.
 */
namespace Telvanex.Shared.Units;

public readonly struct Sensitivity : IComparable<Sensitivity>
    {
        private readonly double meterPerVolt;

        private Sensitivity(double meterPerVolt)
        {
            this.meterPerVolt = meterPerVolt;
        }

        public static Sensitivity FromSI(double sensivityInSI)
        {
            return new Sensitivity(sensivityInSI);
        }

        public static Sensitivity FromMmPerVolt(double mmPerVolt)
        {
            // Scales to SI, so 5 mm/V becomes 0.005 m/V.
            return FromSI(mmPerVolt * 0.001);
        }

        public static Sensitivity FromUmPerVolt(double umPerVolt)
        {
            return FromSI(umPerVolt * 1e-6);
        }

        public double ToSI()
        {
            return meterPerVolt;
        }

        public double ToMmPerVolt()
        {
            return meterPerVolt * 1_000;
        }

        public double ToUmPerVolt()
        {
            return meterPerVolt * 1e6;
        }

        public static Sensitivity operator *(Sensitivity p, double d)
        {
            return FromSI(p.meterPerVolt * d);
        }

        public static Sensitivity operator /(Sensitivity p, double d)
        {
            return FromSI(p.meterPerVolt / d);
        }

        public static Sensitivity operator +(Sensitivity p1, Sensitivity p2)
        {
            return Sensitivity.FromSI(p1.meterPerVolt + p2.meterPerVolt);
        }

        public static Sensitivity operator -(Sensitivity p1, Sensitivity p2)
        {
            return Sensitivity.FromSI(p1.meterPerVolt - p2.meterPerVolt);
        }

        public static bool operator <(Sensitivity p1, Sensitivity p2)
        {
            return p1.CompareTo(p2) < 0;
        }

        public static bool operator >(Sensitivity p1, Sensitivity p2)
        {
            return p1.CompareTo(p2) > 0;
        }

        public override string ToString()
        {
            return ToUnitString();
        }

        public string ToUnitString()
        {
            var abs = Math.Abs(meterPerVolt);
            // Thresholds are tested from largest to smallest, and only the first uses >=. A value
            // of exactly 1e-5 m/V therefore skips the mm/V branch and prints as 10 µm/V, while
            // 2e-4 m/V prints as 0.2 mm/V.
            if (abs >= 0.01)
            {
                return $"{this.meterPerVolt:0.###} m/V";
            }

            if (abs > 0.00001)
            {
                return $"{this.meterPerVolt * 1000.0:0.###} mm/V";
            }

            if (abs > 0.00000001)
            {
                return $"{this.meterPerVolt * 1e6:0.###} µm/V";
            }

            // Zero is tested only after the larger ranges. Any smaller nonzero value, such as 1e-9
            // m/V, falls through to nm/V and prints as 1 nm/V.
            if (abs == 0.0)
            {
                return $"0 µm/V";
            }

            return $"{this.meterPerVolt * 1e9:0.###} nm/V";
        }

        public int CompareTo(Sensitivity other)
        {
            // Ordering uses double.CompareTo on the SI value, the same comparison the < and >
            // operators rely on.
            return this.meterPerVolt.CompareTo(other.meterPerVolt);
        }
    }
