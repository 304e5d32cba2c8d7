using System;

namespace Telvanex.Drivers
{
	public partial class BotDriver
	{
        /// <summary>
        /// Sets the retract distance in mm for analog approaches.
        /// </summary>
        /// <param name="valueMillimeter">Retract distance in mm.</param>
        public void AcsSetRetract(double valueMillimeter)
        {
            // The value is in millimetres, unlike the micrometre positions used by the stage move
            // methods.
            ctrl.AcsSetRetract(valueMillimeter);
        }

        /// <summary>
        /// Retrieves the ACS Buffer 5 state and returns it
        /// </summary>
        /// <returns>The current ACS Buffer 5 state.</returns>
        public PPI.AcsBufferState AcsGetStateBuffer5()
        {
            return ctrl.AcsGetStateBuffer5();
        }

        /// <summary>
        /// Reads the variable V_last_approach_Z which is the Z position of the last approach (in mm).
        /// </summary>
        /// <returns>The Z position of the last approach.</returns>
        public double AcsGetLastApproachZ()
        {
            // The value is in millimetres, as read from the motion controller.
            return ctrl.AcsGetLastApproachZ();
        }
    }
}
