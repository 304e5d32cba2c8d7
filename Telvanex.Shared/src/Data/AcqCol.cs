/*
 * A list of acquisition groups tagged with an Intention, set once at construction, that says what
 * kind of measurement the collection holds.
 */
using System.Collections.Generic;


namespace Telvanex.Shared.Data
{
    public class AcqCol : List<AcqGrp>
    {
        public enum Intentions { StdSpec, Sweep, Any, Preview, Recording, ResonanceSpectrum, Curve, MultiMeasurementUnit };
        public Intentions Intention { get; }

        public AcqCol(Intentions intention)
        {
            this.Intention = intention;
        }
    }
}
