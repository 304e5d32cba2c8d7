/*
 * Fixed display strings, grouped by prefix: phase tags, phase descriptions, refinement labels and
 * names of curve points.
 */
namespace Telvanex.ProjectViewer
{

    /// <summary> Names/tags used for various search queries. </summary>
    public static class TagDefinitions
    {

        /// <summary> tag for forward phase </summary>
        public static readonly string Phase_Fwd = "Approach";
        /// <summary> tag for backward phase </summary>
        public static readonly string Phase_Bwd = "Retract";


        /// <summary>
        /// Tag for phases where the cantilever does not move; Description_Pause is its matching
        /// text.
        /// </summary>
        public static readonly string Phase_Pause = "Pause";
        /// <summary> tag for thermal phase </summary>
        public static readonly string Phase_Thermal = "Probe spectrum";
        /// <summary>
        /// Tag for the phase holding the fitted peak.
        /// </summary>
        public static readonly string Phase_FitPeak = "Sader model";


        /// <summary>
        /// Descriptions pair by suffix with the Phase_ tags above.
        /// </summary>
        public static readonly string Description_Fwd = "Moving the cantilever towards the sample";
        public static readonly string Description_Bwd = "Moving the cantilever away from the sample";

        public static readonly string Description_Pause = "Not moving the cantilever";
        public static readonly string Description_Thermal = "Deflection values of the cantilever swinging freely";
        public static readonly string Description_NoiseCorrection = "Noise correction";


        /// <summary>
        /// Labels naming the refinement applied to a curve.
        /// </summary>
        public static readonly string Refinement_LorentzFit = "Lorentz fit";
        public static readonly string Refinement_SensFit = "Sensitivity fit";
        public static readonly string Refinement_Freq_Av = "Fourier and averaged";


        /// <summary>
        /// Names used for specific points on a curve.
        /// </summary>
        public static readonly string Name_Detachment = "Detachment";
        public static readonly string Name_AdhesionStart = "Adhesion start";
    }
}
