/*
 * Accumulates an ink-ejection figure EI from the pressure controller. An ActionPerformerOnInterval
 * built with a one-second interval calls CalculateInkEjection, which adds 0.00001 per millibar of
 * positive pressure, so 500 mbar adds 0.005 per call.
 */
using System;
using Telvanex.Devices;

namespace Telvanex.Classes
{
    public class InkEjectionCalculator
    {
        private double ei;
        private readonly ActionPerformerOnInterval inkEjectionCalculator;
        private readonly DeviceManager DeviceManager;
        public Action<double> OnEIChanged;
        /// <summary>
        /// OnEIChanged fires only when the value changes, and any exception thrown by the handler
        /// is swallowed.
        /// </summary>
        public double EI
        {
            get => ei;
            private set
            {
                if (value != ei)
                {
                    ei = value;
                    try
                    {
                        OnEIChanged?.Invoke(ei);
                    }
                    catch { }
                }
            }
        }
        private readonly double multiplier = 0.00001;

        public InkEjectionCalculator(DeviceManager deviceManager)
        {
            DeviceManager = deviceManager;
            inkEjectionCalculator = new ActionPerformerOnInterval(CalculateInkEjection, DeviceManager.Bot.IsProbePresent(), TimeSpan.FromSeconds(1.0));

        }

        public void CalculateInkEjection()
        {
            double pressure = this.DeviceManager.PressureController.CurrentPressure.ToMillibar();
            if (pressure > 0)
                this.EI += (pressure * multiplier * 1);
        }

        public void Start()
        {
            inkEjectionCalculator.Start();
        }

        public void Stop()
        {

            inkEjectionCalculator.Stop();
            // Resetting EI to 0 raises OnEIChanged if EI was nonzero.
            this.EI = 0;
        }
    }
}
