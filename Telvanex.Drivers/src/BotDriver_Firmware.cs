/*
 * These wrappers forward firmware settings and queries straight to the controller: detection
 * thresholds and windows, Buffer 5 mode, waypoint setup, the printing-chamber temperature sensor
 * and version strings. Each method except RecoverPowerLoss makes a single controller call, passing
 * its argument or return value through unchanged. RecoverPowerLoss is the one method that
 * sequences several commands with a pause between them.
 */
using Telvanex.BotInterfaces;
using Telvanex.PPI;
using Telvanex.Shared.Classes;
using Telvanex.Shared.Data;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;
using System.Text.RegularExpressions;
using System.Threading;

namespace Telvanex.Drivers
{
    public partial class BotDriver
	{
		//*****************************************************
		//*************   Command methods         *************
		//*****************************************************

		//Group ** : the wrapped command methods

        public void SetThresholdHi(float thresholdHi)
        {
            // The float goes to the controller exactly as given; no range check or comparison with
            // the low threshold happens at this layer.
            ctrl.SetThresholdHi(thresholdHi);
        }
        public void SetThresholdLo(float thresholdLo)
        {
            ctrl.SetThresholdLo(thresholdLo);
        }
        public void SetAdvancedThreshold(float advancedThreshold)
        {
            ctrl.SetAdvancedThreshold(advancedThreshold);
        }
        /// <summary>
        /// Window sizes are passed as a byte, so callers can only express 0 to 255 here.
        /// </summary>
        public void SetDetectionWindowStandard(byte defaultWindow)
        {
            ctrl.SetDetectionWindowStandard(defaultWindow);
        }
        public void SetDetectionWindowStandardIdle(byte defaultWindow)
        {
            ctrl.SetDetectionWindowStandardIdle(defaultWindow);
        }
        public void SetAfterZMotionDetectionWindow(byte waitAfterZMotionWindow)
        {
            ctrl.SetAfterZMotionDetectionWindow(waitAfterZMotionWindow);
        }
        public float GetThresholdHi()
        {
            return ctrl.GetThresholdHi();
        }
        public float GetThresholdLo()
        {
            return ctrl.GetThresholdLo();
        }
        public float GetAdvancedThreshold()
        {
            return ctrl.GetAdvancedThreshold();
        }
        public byte GetDetectionWindowStandard()
        {
            return ctrl.GetDetectionWindowStandard();
        }
        public byte GetDetectionWindowStandardIdle()
        {
            return ctrl.GetDetectionWindowStandardIdle();
        }
        public byte GetAfterZMotionDetectionWindow()
        {
            return ctrl.GetAfterZMotionDetectionWindow();
        }
        public void SetBuffer5Mode(Buffer5Mode buffer5Mode)
        {
            ctrl.SetBuffer5Mode(buffer5Mode);
        }
        /// <summary>
        /// Nothing in this class enforces the order of AcsBeginPoPSetup, AcsAddPoPWaypoint and
        /// AcsEndPoPSetup, so callers must keep to whatever sequence the controller requires.
        /// </summary>
        public void AcsBeginPoPSetup()
        {
            ctrl.AcsBeginPoPSetup();
        }
        public void AcsEndPoPSetup()
        {
            ctrl.AcsEndPoPSetup();
        }
        public void AcsAddPoPWaypoint(double xPos, double yPos, double zPos)
        {
            // The three coordinates are passed as doubles without conversion, unlike the stage
            // move wrappers, which narrow values to float.
            ctrl.AcsAddPoPWaypoint(xPos, yPos, zPos);
        }
        public void SetAdvancedMinThreshold(float advancedMinThreshold)
        {
            ctrl.SetAdvancedMinThreshold(advancedMinThreshold);
        }
        public float GetAdvancedMinThreshold()
        {
            return ctrl.GetAdvancedMinThreshold();
        }
        public void SetAdvancedMaxThreshold(float advancedMaxThreshold)
        {
            ctrl.SetAdvancedMaxThreshold(advancedMaxThreshold);
        }
        public float GetAdvancedMaxThreshold()
        {
            return ctrl.GetAdvancedMaxThreshold();
        }
        /// <summary>
        /// The setter takes a ushort, which GetAdvancedTriggerEstimate reads back as a float.
        /// </summary>
        public void SetAdvancedTriggerEstimate(ushort advancedTickEstimate)
        {
            ctrl.SetAdvancedTriggerEstimate(advancedTickEstimate);
        }
        public float GetAdvancedTriggerEstimate()
        {
            return ctrl.GetAdvancedTriggerEstimate();
        }
        /// <summary>
        /// This class does not track whether initialisation has run, so nothing stops a read or
        /// version query from being issued before it.
        /// </summary>
        public void PrintingChamberTemperatureSensorInit()
        {
            ctrl.PrintingChamberTemperatureSensorInit();
        }
        public byte GetPrintingChamberTemperatureSensorVersion()
        {
            return ctrl.GetPrintingChamberTemperatureSensorVersion();
        }
        public float GetPrintingChamberTemperatureSensorRead()
        {
            return ctrl.GetPrintingChamberTemperatureSensorRead();
        }
        /// <summary>
        /// Issues three fixed ManualInit commands in this order. Thread.Sleep blocks the calling
        /// thread for 250 ms after the first command, so this call takes at least that long.
        /// </summary>
        public void RecoverPowerLoss() 
        {
            this.ctrl.ManualInit(10);
            Thread.Sleep(250);
            this.ctrl.ManualInit(9);
            this.ctrl.ManualInit(11);
        }

        /// <summary>
        /// Returns the ACS version.
        /// </summary>
        /// <returns>The version of the motion controller (ACS).</returns>
        public string GetAcsVersion()
        {
            // The controller's string is returned as is, with no parsing or check of its format.
            return ctrl.GetAcsVersion();
        }

        /// <summary>
        /// Returns the fw version.
        /// </summary>
        /// <returns>The version of the main controller firmware.</returns>
        public string GetFwVersion()
        {
            return ctrl.GetFwVersion();
        }
    }
}
