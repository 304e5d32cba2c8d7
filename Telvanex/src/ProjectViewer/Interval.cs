using System;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Struct to hold min-max in a single struct to pass to functions
    /// </summary>
    public struct Interval
    {
        public double Min;
        public double Max;
        /// <summary>
        /// Range is computed once in the constructor; assigning Min or Max directly afterwards
        /// leaves it stale.
        /// </summary>
        public double Range;

        /// <summary>
        /// Initializes a new instance of the <see cref="Interval" /> struct.
        /// </summary>
        /// <param name="min">The min.</param>
        /// <param name="max">The max.</param>
        /// <exception cref="System.NullReferenceException">Argument to initialize Interval boundaries are null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Min should be smaller than max</exception>
        public Interval(double? min, double? max)
        {
            // Null bounds throw NullReferenceException. Equal bounds are allowed and give Range 0.
            if (!min.HasValue || !max.HasValue)
                throw new NullReferenceException("Argument to initialize Interval boundaries are null.");

            if (min > max)
                throw new ArgumentOutOfRangeException("Min should be smaller than max");

            this.Min = min.Value;
            this.Max = max.Value;
            this.Range = max.Value - min.Value;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Interval" /> struct.
        /// </summary>
        /// <param name="min">The min.</param>
        /// <param name="max">The max.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">Min should be smaller than max</exception>
        public Interval(double min, double max)
        {
            if (min > max)
                throw new ArgumentOutOfRangeException("Min should be smaller than max");

            this.Min = min;
            this.Max = max;
            this.Range = max - min;
        }

        public static Interval operator *(Interval myInterval, double factor)
        {
            if (double.IsNaN(factor))
            {
                throw new NullReferenceException("Factor multiplying intervals is NAN.");
            }
            // A negative factor reverses the bounds, so the constructor throws, e.g. [1;2] * -1.
            // NaN is rejected up front because it would slip past the min > max check.
            return new Interval(myInterval.Min * factor, myInterval.Max * factor);
        }

        public override bool Equals(object obj)
        {
            if (obj is Interval)
            {
                Interval testIntervall = (Interval)obj;
                return this == testIntervall;
            }
            else
                return false;
        }
        public override int GetHashCode()
        {
            return this.Min.GetHashCode() ^ this.Max.GetHashCode();
        }

        /// <summary>
        /// Only Min and Max are compared, and the hash uses the same two fields, so Equals and
        /// GetHashCode stay consistent.
        /// </summary>
        public static bool operator == (Interval a, Interval b)
        {
            return (a.Min == b.Min) && (a.Max == b.Max);
        }

        public static bool operator != (Interval a, Interval b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return ("[" + this.Min.ToString("G4") + ";" + this.Max.ToString("G4") +"]");
        }
        /// <summary>
        /// i is the number of significant digits, e.g. ToString(2) on [1.2345;6.789] gives
        /// "[1.2;6.8]".
        /// </summary>
        public string ToString(int i )
        {
            string formatstring = "G" + i.ToString();
            return ("[" + this.Min.ToString(formatstring) + ";" + this.Max.ToString(formatstring) + "]");
        }
    }
}
