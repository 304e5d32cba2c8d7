using System;
using System.Collections.Generic;
using Telvanex.Actions.Print3D;

namespace Telvanex.Tools
{
    /// <summary>
    /// Reine Regeln fuer den Relativpotential-Offset, moeglichst ohne externe Abhaengigkeiten.
    /// </summary>
    internal static class RelPotRules
    {
        /// <summary>Ab dieser Groessenordnung (Volt) wird ein Relpot als Shift gewertet.</summary>
        internal const double DeadbandVolt = 0.001;

        /// <summary>Toleranz fuer den "schon gesendet"-Vergleich.</summary>
        internal const float EqualityToleranceVolt = 0.00005f;

        /// <summary>
        /// Ziel-Potential = Sollpotential + Versatz.
        /// Setzt <paramref name="isShifted"/> unter der Totzone auf false, damit kein
        /// Shift-Gueltigkeitsbereich geprueft wird.
        /// </summary>
        internal static float Target(float reference, double relPotVolt, out bool isShifted)
        {
            // A magnitude of exactly 0.001 already counts as a shift.
            isShifted = Math.Abs(relPotVolt) >= DeadbandVolt;
            if (!isShifted) return reference;
            return reference + (float)relPotVolt;
        }

        /// <summary>
        /// Entscheidet, ob ein Ziel-Potential gesendet wird. Null bedeutet kein Senden: mit Offset
        /// ausserhalb des empfohlenen Bereichs oder schon gesendetes Potential
        /// (Gleichheitstoleranz von +/-0,05 mV).
        /// </summary>
        internal static float? PotentialToSend(float reference, double relPotVolt, float lastSent, Func<double, bool> isInRecommendedRange)
        {
            bool shifted;
            float target = Target(reference, relPotVolt, out shifted);
            // The range check applies only to shifted targets, so an unshifted reference is never
            // rejected here.
            if (shifted && !isInRecommendedRange(target)) return null;
            if (Math.Abs(target - lastSent) < EqualityToleranceVolt) return null;
            return target;
        }

        /// <summary>
        /// Zaehlt geplante Voxel, deren verschobenes Zielpotential ausserhalb des empfohlenen
        /// Bereichs liegt, ohne sie zu aendern; der frueheste bestimmt Zeile und Ziel.
        /// </summary>
        internal static PrintJob.RelPotCheckResult CountNotApplied(IList<MoveInstruction> voxels, float reference, Func<double, bool> isInRecommendedRange)
        {
            int count = 0, lastVoxel = 0;
            float lastTarget = 0f;
            for (int i = 0; i < voxels.Count; i++)
            {
                MoveInstruction mv = voxels[i];
                bool shifted;
                // RelPot is divided by 1000 before the deadband check, so a RelPot of 0.5 gives
                // 0.0005, which is below 0.001 and leaves the voxel unshifted and uncounted.
                float target = Target(reference, mv.RelPot / 1000.0, out shifted);
                if (!shifted || isInRecommendedRange(target)) continue;
                // Only the first failing voxel is recorded; without a positive SourceLine, its
                // 1-based list position is used.
                if (count == 0) { lastVoxel = mv.SourceLine > 0 ? mv.SourceLine : i + 1; lastTarget = target; }
                count++;
            }
            // With an empty list or no failures, this returns 0, 0 and 0f.
            return new PrintJob.RelPotCheckResult(count, lastVoxel, lastTarget);
        }
    }
}
