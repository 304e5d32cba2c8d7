/*
 * Immutable value type holding the offsets, spacings and repetition counts of a dot layout,
 * compared field by field. The default value serves as NoPattern, the marker for "no layout", so a
 * caller can test whether layout parameters have been computed. Equality is exact on the doubles,
 * so any recomputed spacing that differs in the last bit counts as a change. Equal values always
 * produce equal hash codes because the hash is built from the same six fields.
 */
using System;

namespace Telvanex.PlateEditor.Controls
{
    internal struct PatternParameters : IEquatable<PatternParameters>
    {
        public double OffsetX { get; }
        public double OffsetY { get; }
        public double SpacingX { get; }
        public double SpacingY { get; }
        public int RepetitionX { get; }
        public int RepetitionY { get; }

        public PatternParameters(
            double offsetX, double offsetY, double spacingX, double spacingY, int repetitionX, int repetitionY)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
            SpacingX = spacingX;
            SpacingY = spacingY;
            RepetitionX = repetitionX;
            RepetitionY = repetitionY;
        }

        public bool Equals(PatternParameters other)
        {
            // All six fields must match exactly; the doubles are compared with == and no tolerance
            // is applied.
            return OffsetX == other.OffsetX
                        && OffsetY == other.OffsetY
                        && SpacingX == other.SpacingX
                        && SpacingY == other.SpacingY
                        && RepetitionX == other.RepetitionX
                        && RepetitionY == other.RepetitionY;
        }

        public static bool operator ==(PatternParameters left, PatternParameters right)
            => left.Equals(right);

        public static bool operator !=(PatternParameters left, PatternParameters right)
            => !left.Equals(right);

        /// <summary>
        /// The default struct, with every field zero or 0; a real layout whose fields are all zero
        /// would compare equal to it.
        /// </summary>
        public static PatternParameters NoPattern { get => default; }

        public override bool Equals(object? obj)
        {
            // The exact type check makes null and any boxed value of another type compare unequal
            // before the unboxing cast runs.
            return (obj?.GetType() == typeof(PatternParameters)) && Equals((PatternParameters)obj);
        }


        public override int GetHashCode()
        {
            const int hashingBase = 92821;
            unchecked
            {
                // Multiply-and-add over the six field hashes in declaration order; unchecked lets
                // the products wrap around instead of throwing on overflow.
                var hash = 17;
                hash = (hash * hashingBase) + OffsetX.GetHashCode();
                hash = (hash * hashingBase) + OffsetY.GetHashCode();
                hash = (hash * hashingBase) + SpacingX.GetHashCode();
                hash = (hash * hashingBase) + SpacingY.GetHashCode();
                hash = (hash * hashingBase) + RepetitionX.GetHashCode();
                hash = (hash * hashingBase) + RepetitionY.GetHashCode();
                return hash;
            }
        }
    }
}
