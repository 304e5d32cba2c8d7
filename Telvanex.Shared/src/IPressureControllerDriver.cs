using System;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Driver for microfluidic pressure controller
    /// </summary>
    public interface IPressureControllerDriver : IDriver {

        /// <summary>
        /// returns various features set
        /// </summary>
        PressureControllerFeatures Features { get; }

        /// <summary>
        /// Connects to the pressure controller
        /// </summary>
        void Connect();
        /// <summary>
        /// Starts up a previously connected pressure controller
        /// </summary>
        /// <param name="displayStatusWarning"></param>
        /// <param name="asyncErrorReporter"></param>
        void Startup(Action<Exception> asyncErrorReporter, Action<Exception> displayStatusWarning = null);
        /// <summary>
        /// Shutdowns a previously started pressure controller.
        /// </summary>
        void Shutdown(); 
        
        /// <summary>
        /// Disconnects a previously connected pressure controller.
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Loads the current pressure of the pressure controller and further information
        /// </summary>
        void LoadCurrentPressure(out Pressure currentPressure, out Pressure currentPressureReservoir, out Pressure currentVacuumReservoir );
        /// <summary>
        /// Applies a pressure to the pressure controller.
        /// </summary>
        /// <param name="newPressure">New pressure target value.</param>
        void ApplyPressure(Pressure newPressure);
        /// <summary>
        /// Releases a pressure by relaxing the valves.
        /// </summary>
        void ReleasePressure();
        /// <summary>
        /// Reads the version of the pressure controller.
        /// </summary>
        /// <returns>the prier for older version 1 </returns>
        string GetVersionOfPressureController();

        /// <summary>
        /// Gets the device's pressure range.
        /// </summary>
        Range<Pressure> Range { get; }

        /// <summary>
        /// Gets the pressure history of the pressure controller
        /// </summary>
        StreamDataAcquisitionFS PressureHistory { get; }

        /// <summary>
        /// Gets the reservoir pressure history of the pressure controller
        /// </summary>
        StreamDataAcquisitionFS PressureReservoirHistory { get; }

        /// <summary>
        /// Gets the vacuum reservoir pressure history of the pressure controller
        /// </summary>
        StreamDataAcquisitionFS VacuumReservoirHistory { get; }

        /// <summary>
        /// Gets the reservoir pressure range.
        /// </summary>
        Range<float> PressureReservoirRange { get; }

        /// <summary>
        /// Gets the vacuum reservoir pressure range.
        /// </summary>
        Range<float> VacuumReservoirRange { get; }

        /// <summary>
        /// sets the PI(D) constants
        /// </summary>
        void SetControlLoopConfig(float pPressure, float iPressure, float pVacuum, float iVacuum);

        /// <summary>
        /// sets the PI(D) constants with the PI(D) cosntants as one
        /// </summary>
        void SetControlLoopConfig(float P, float I, float D);

        /// <summary>
        /// reads the current PI(D) constants
        /// </summary>
        void GetControlLoopConfig(out float pPressure, out float iPressure, out float pVacuum, out float iVacuum);

        /// <summary>
        /// reads the current PI(D) constants as on
        /// </summary>
        void GetControlLoopConfig(out float P, out float I, out float D);

        /// <summary>
        /// disables the flow sensor.
        /// </summary>
        bool DisableFlowSensor();

        /// <summary>
        ///  Enables the flow sensor
        /// </summary>
        bool EnableFlowSensor();

        /// <summary>
        /// Read differential pressure from flow sensor.
        /// </summary>
        bool LoadFlowDifferentialPressure(out Pressure differentialPressure, out Temperature temperature);

        /// <summary>
        /// Reads the device's serial number.
        /// </summary>
        System.Guid ReadSerialNumber();

        /// <summary>
        /// Returns calibration value for the respective mode and index
        /// </summary>
        int GetCalibration(string mode, int index);

        /// <summary>
        /// sets the pressure step for positive steps
        /// </summary>
        void SetPressureStepPositive(Pressure p);

        /// <summary>
        /// sets the pressure step for negative steps
        /// </summary>
        void SetPressureStepNegative(Pressure p);

        /// <summary>
        /// sets the time for positive steps
        /// </summary>
        void SetTimeStepPositive(Time t);

        /// <summary>
        /// sets the time for negative steps
        /// </summary>
        void SetTimeStepNegative(Time t);
        /// <summary>
        /// Sets if the pressure should be changed gradually or instantly
        /// </summary>
        /// <param name="changeGradually"></param>
        void SetDoesChangePressureGradually(bool changeGradually);
    }

    /// <summary>
    /// Features implemented by the pressure controller.
    /// </summary>
    [Flags]
    public enum PressureControllerFeatures {
        /// <summary>
        /// this pressure controller comes with a flow sensor
        /// </summary>
        FlowSensor = 1
    }
}
