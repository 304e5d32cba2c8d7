using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Telvanex.BotInterfaces;
using log4net;
using Telvanex.Shared.Units;
using Telvanex.PPI;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TestAfmController")]

namespace Telvanex.Drivers
{
    /// <summary>
    /// CTRL driver interface
    /// </summary>
    public interface IAfmController
    {
        /// <summary>
        /// Knock handshake
        /// </summary>
        /// <returns>True if application command API is supported, false otherwise</returns>
        bool AreApplicationCommandsSupported();

        /// <summary>
        /// Set the backlash compensation flag
        /// </summary>
        /// <param name="enable">Enable variable</param>
        void BacklashCompensation(bool enable);

        /// <summary>
        /// Move uni-directional in Z
        /// </summary>
        /// <param name="axisId">The axis ID</param>
        /// <param name="pos">Position to go to</param>
        /// <param name="speed">Speed to go with</param>
        void BeginMove(int axisId, float pos, float speed);

        /// <summary>
        /// Move in XY plane
        /// </summary>
        /// <param name="x">X coordinate to move to</param>
        /// <param name="y">Y coordinate to move to</param>
        /// <param name="speed">Speed with which to move</param>
        void BeginMoveXY(double x, double y, double speed);

        /// <summary>
        /// Fire and forget: Start the raw sampling process which updates the controller.
        /// Reads the new values and returns them until GetRawData is called
        /// </summary>
        void BeginRawSampling();

        /// <summary>
        /// Test function for the mirror control
        /// </summary>
        /// <param name="axis">1: set arbitrary voltage, 2: calibrate flip, 4: calibrate auto align</param>
        /// <param name="config">Optionally second parameter...</param>
        void CalibrateMotor(int axis, int config);

        /// <summary>
        /// Clear a user defined signal for the BUFFER2
        /// </summary>
        /// <param name="signalId"></param>
        void ClearUserSignal(uint signalId);

        /// <summary>
        /// Connects the driver to the controller. Will call the callback registered with the driver
        /// on connect/disconnect.
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnects the driver from the controller
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Calculate a crc32 checksum given the bytes
        /// </summary>
        /// <param name="message">Bytes of data to calculate the crc32 for</param>
        /// <returns>The calculated crc32 checksum</returns>
        uint Crc32(byte[] message);

        /// <summary>
        /// Delete a script from the controller
        /// </summary>
        /// <param name="id">The id of the script to delete</param>
        void DeleteScript(byte id);

        /// <summary>
        /// Check if any of these devices are present
        /// </summary>
        /// <param name="deviceMask">0x1: Thermometer, 0x2: Power Sensor, 0x4: RH-Sensor</param>
        void DevicePresenceCheck(byte deviceMask);

        /// <summary>
        /// Tries to stop sampling operation. Closes the log streams
        /// </summary>
        /// <returns>True if operation is ended, false if op was not started</returns>
        bool EndRawSampling();

        /// <summary>
        /// Enter IDLE state
        /// </summary>
        void EnterIdle();

        /// <summary>
        /// Switch to raw sample state
        /// </summary>
        void EnterRawSampling();

        /// <summary>
        /// Enter the scripting state
        /// </summary>
        void EnterScripting();

        /// <summary>
        /// Enter the scripting state with the debug output turned on.
        /// </summary>
        void EnterScriptingDebug();

        /// <summary>
        /// Return the serial number of an axis
        /// </summary>
        /// <param name="axisId">Axis to get the serial number of</param>
        /// <returns>serial as a string</returns>
        string GetAxisSerialNumber(int axisId);

        /// <summary>
        /// Reads the buffer that has no external API. Does not modify the buffer contents.
        /// The values that come are either the results of the script, or the errors, uppon RUN_SCRIPT/UPLOAD/IDLE commands
        /// </summary>
        /// <returns>List of raw SampleData (most often two samples inside)</returns>
        List<ScriptData> GetData();

        /// <summary>
        /// Returns the result flags in string form for the executed script
        /// </summary>
        /// <returns>String byte array</returns>
        string GetErrInfo();

        /// <summary>
        /// Gets the firmware version string from the CTRL
        /// </summary>
        /// <returns>Firmware version string as gitVersion</returns>
        string GetFwVersion();
        /// <summary>
        /// Returns the version as a string, like GetFwVersion, so callers compare it as text rather
        /// than as a number.
        /// </summary>
        string GetAcsVersion();

        /// <summary>
        /// Return the current position
        /// </summary>
        /// <param name="axis">Motor id</param>
        /// <returns>Current motor position</returns>
        float GetMotorPos(int axis);

        /// <summary>
        /// Gets the version and return it as a string
        /// </summary>
        /// <param name="axis">Motor ID</param>
        /// <returns>String representation of the version</returns>
        string GetMotorVersion(int axis);

        /// <summary>
        /// Get the list of raw measurements
        /// </summary>
        /// <returns></returns>
        List<uint> GetRawData();

        /// <summary>
        /// Returns the stage I/O statistics as one string, so callers that need single values must
        /// parse it themselves.
        /// </summary>
        string GetStageIOStats();

        /// <summary>
        /// Engage the gripper
        /// </summary>
        /// <param name="fwdForce">The force to drive forward with</param>
        /// <param name="bwdForce">The force to drive backward with</param>
        void GripperAutoGrip(float fwdForce, float bwdForce);

        /// <summary>
        /// Engage the gripper and release the probe.
        /// </summary>
        void GripperAutoRelease();

        /// <summary>
        /// Meant for testing. Call servo with the specified label.
        /// </summary>
        /// <param name="open">Open or close servo</param>
        void GripperCtrl(bool open);

        /// <summary>
        /// Init axis at axisId
        /// </summary>
        /// <param name="axisId">Axis ID to init</param>
        void InitAxis(int axisId);

        /// <summary>
        /// Returns if the specified motor has been initialized
        /// </summary>
        /// <param name="axisId">Axis to check</param>
        /// <param name="fromCache">Should ask from the cache instead of executing</param>
        /// <returns>True if specified axis has been initialized</returns>
        bool? IsAxisInitialized(int axisId, bool fromCache = false);

        /// <summary>
        /// Check if the axis is still moving
        /// </summary>
        /// <param name="axisId">Axis to check</param>
        /// <returns>True if axis is moving</returns>
        bool IsAxisMoving(int axisId);

        /// <summary>
        /// Check if the controller is still in idle state
        /// </summary>
        /// <returns>True if we are in idle state</returns>
        bool IsInIdle();

        /// <summary>
        /// Call the function if we are running a script
        /// </summary>
        /// <returns>True if we are</returns>
        bool IsInScripting();

        /// <summary>
        /// Query the laser aligner for the present state
        /// </summary>
        /// <returns>Tuple of both values</returns>
        Tuple<bool, ushort> IsProbePresent();

        /// <summary>
        /// Set the laser alignment control mode
        /// </summary>
        /// <param name="axisId">Axis to control</param>
        /// <param name="enablePid">Enable or disable PID</param>
        void LaserAlignerSetCtrlMode(int axisId, bool enablePid);

        /// <summary>
        /// Query the control to either turn off or on the laser
        /// </summary>
        /// <param name="on">If true, turn on the laser, false, turn it off</param>
        /// <param name="unsafeOn">Set this flag to force switch on the laser (not advisable)</param>
        void LaserCtrl(bool on, bool unsafeOn = false);

        /// <summary>
        /// Sweeps the laser aligner echo and returns the obtained data as tup
        /// </summary>
        /// <param name="start">Start sweeping</param>
        /// <param name="end">End sweeping</param>
        /// <returns>Tuple of (voltage, sumPd, diffPd)</returns>
        IEnumerable<Tuple<float, float, float>> LaserSweep(int axisId, float start, float end);

        /// <summary>
        /// LED status control
        /// </summary>
        /// <param name="illumination">Voltage</param>
        void LedCtrl(float illumination);

        /// <summary>
        /// Manually init the device
        /// </summary>
        /// <param name="deviceId"></param>
        void ManualInit(byte deviceId);

        /// <summary>
        /// Set the control mode for the mirror
        /// </summary>
        /// <param name="enablePid"></param>
        void MirrorSetCtrlMode(bool enablePid);

        /// <summary>
        /// Query the device for the mirror sweep echo
        /// </summary>
        /// <param name="sweepMode">0: Sweep X, 1: Sweep Y, 2: Max Power</param>
        /// <param name="alignMode">0: flip mirror, 1: PID Direct, 2: Linear Estim, 3: PID Estim</param>
        /// <returns></returns>
        IEnumerable<Tuple<float, float, float>> MirrorSweep(byte sweepMode, byte alignMode);

        /// <summary>
        /// Returns the Buffer5 state as an AcsBufferState value; SetBuffer5Mode selects the
        /// Buffer5Mode this state is read under.
        /// </summary>
        AcsBufferState AcsGetStateBuffer5();
        /// <summary>
        /// The retract distance is given in millimeters, as a double.
        /// </summary>
        void AcsSetRetract(double valueMillimeter);
        /// <summary>
        /// Returns a string, while the setter takes a double in millimeters, so a value written
        /// with AcsSetRetract comes back as text and must be parsed to compare.
        /// </summary>
        string AcsGetRetract(); // depricated
        /// <summary>
        /// Returns the Z value of the last approach as a double.
        /// </summary>
        double AcsGetLastApproachZ();
        /// <summary>
        /// Opens a PoP setup, which AcsEndPoPSetup closes; AcsAddPoPWaypoint calls are meant to
        /// fall between the two.
        /// </summary>
        void AcsBeginPoPSetup();
        /// <summary>
        /// Closes the setup opened by AcsBeginPoPSetup.
        /// </summary>
        void AcsEndPoPSetup();
        /// <summary>
        /// Each waypoint takes all three coordinates as doubles, while BeginMoveXY takes only X and
        /// Y.
        /// </summary>
        void AcsAddPoPWaypoint(double xPos, double yPos, double zPos);


        /// <summary>
        /// Read AFM ADC RAW values of calibration photo diodes
        /// ADC has 18 bit.
        /// </summary>
        /// <param name="adc0">Photo diode 0 value</param>
        /// <param name="adc1">Photo diode 1 value</param>
        void ReadAdcValues(out int adc0, out int adc1);

        /// <summary>
        /// Reads the X-ray 1 photo diode from the ADC.
        /// </summary>
        /// <returns>Voltage as float</returns>
        float ReadAnalogIn();

        /// <summary>
        /// Probe current dependency of the measurement laser ADC reading
        /// </summary>
        /// <param name="axisId">The axis which should be read</param>
        /// <param name="min">Minimum value in volts</param>
        /// <param name="max">Maximum value in volts</param>
        void ReadAxisRange(int axisId, out float min, out float max);

        /// <summary>
        /// Reads the CPU Clock Info
        /// </summary>
        /// <returns>CPU Clock string</returns>
        string ReadCpuClockInfo();

        /// <summary>
        /// Read the X-ray 0 photo diode from the ADC
        /// </summary>
        /// <returns>State of gpio pin as a bool. true if close to mirror</returns>
        bool ReadDigitalIn();

        /// <summary>
        /// Return a string containing all fields from the head eeprom.
        /// </summary>
        /// <returns>String containing details on various settings</returns>
        string ReadEeprom();

        /// <summary>
        /// Read a frequency from the device
        /// </summary>
        /// <param name="f">The requested sampling frequency</param>
        /// <returns>Sampling rate in kHz units</returns>
        int ReadFreq(AfmController.SamplingFrequencies f);

        /// <summary>
        /// Reads the head variables from the onboard probe EEPROM
        /// </summary>
        /// <param name="offset">Offset in field count</param>
        /// <param name="count">How many to read</param>
        byte[] ReadHeadEeprom(char offset, char count);

        /// <summary>
        /// Reads the device EEPROM and returns the values in a struct
        /// </summary>
        /// <param name="cfg">Internal state read from the device and returned</param>
        /// <returns>Return true on succesful read</returns>
        bool ReadHeadEepromReturnConfig(out AfmController.HeadCfg cfg);

        /// <summary>
        /// Reads the position from the XYZ stage (only the LCM part). Requires the YFB993 script to be loaded on the controller.
        /// </summary>
        /// <param name="x">Output X position</param>
        /// <param name="y">Output Y position</param>
        /// <param name="z">Output Z position</param>
        void ReadPosData(out float x, out float y, out float z);

        /// <summary>
        /// Reads the power sensor
        /// </summary>
        /// <param name="temperature">Output the temperature value</param>
        /// <param name="current">Output the current value</param>
        void ReadPwrSensor(out float temperature, out float current);

        /// <summary>
        /// Reads the relative humidity value from the SHT sensor
        /// </summary>
        /// <param name="temperature">Return temperature as float</param>
        /// <param name="humidity">Return the humidity as float</param>
        void ReadRHSensor(out float temperature, out float humidity);

        /// <summary>
        /// Restarts the device
        /// </summary>
        void Reboot();

        /// <summary>
        /// Fire and forget: Reset the raw values so they don't mix with the previous ones
        /// </summary>
        void ResetRaw();

        /// <summary>
        /// Execute the single loaded script on the device
        /// </summary>
        void RunScript();

        /// <summary>
        /// Run the script under the requested id
        /// </summary>
        /// <param name="id">Which script to execute</param>
        void RunScript(byte id);

        /// <summary>
        /// Set the position loop mode and set new setpoints if required.
        /// </summary>
        /// <param name="axisId">Axis the state is to modify</param>
        /// <param name="enable">True for servo, false for idle</param>
        void SetAxisMode(int axisId, bool enable);

        /// <summary>
        /// Write pin DXX (XX is a constant in the impl)
        /// </summary>
        /// <param name="enable">True to set, false to clear</param>
        void SetDigitalIn(bool enable);

        /// <summary>
        /// Update the current motor position
        /// </summary>
        /// <param name="axis">Motor ID</param>
        /// <param name="target">Newly updated motor position</param>
        void SetMotorPos(int axis, float target);

        /// <summary>
        /// Mark a move to a valid position completed and waiting for a new position
        /// </summary>
        /// <param name="axisId">Id of the axis</param>
        void SetMoveAsCompleted(int axisId);

        /// <summary>
        /// Send one auxiliary event via UDP in network mode
        /// </summary>
        /// <param name="signalId">Code by which to distinguish the event</param>
        void SetUserSignal(uint signalId);

        /// <summary>
        /// Set network configuration
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="netmask">Network mask</param>
        /// <param name="xyzIP">Address of the XYZ stage</param>
        void SetNetworkConfig(UInt32 ip, UInt32 netmask, UInt32 xyzIP);

        /// <summary>
        /// Stop the movement on Z axis
        /// </summary>
        /// <param name="axisId">Axis to stop</param>
        void StopAxis(int axisId);

        /// <summary>
        /// Updates the state of the variable containing the position. Should be called before MotorPos-Get
        /// </summary>
        void UpdateLatestPos();

        /// <summary>
        /// Write a file to the device, first by writing to a buffer and then to the file
        /// </summary>
        /// <param name="content">Array containing the content of the file</param>
        void WriteFile(string fileName, byte[] content);

        /// <summary>
        /// Write a file to the device by using the stream
        /// </summary>
        /// <param name="r">Stream with the content</param>
        void WriteFile(string fileName, Stream r);

        /// <summary>
        /// Writes the head cfg eeprom
        /// </summary>
        /// <param name="cfg">Write eeprom to the config</param>
        void WriteHeadEeprom(AfmController.HeadCfg cfg);

        /// <summary>
        /// Upload the script to the device
        /// </summary>
        /// <param name="script">The main script component</param>
        /// <param name="newId">The id under which the script was stored</param>
        void WriteScript(string script, out char newId);

        /// <summary>
        /// Switches print list processing on or off; GetPrintListProgress reports whether it is
        /// running.
        /// </summary>
        void PrintListControl(bool enable);
        /// <summary>
        /// Takes any enumerable of Pos3D and returns an int rather than throwing or returning bool,
        /// so callers must check the returned value to learn the outcome of the add.
        /// </summary>
        int TryAddToPrintList(IEnumerable<Pos3D> positions);
        /// <summary>
        /// All three results come back through out parameters from one call, so the running flag
        /// and the added and processed counts are read together.
        /// </summary>
        void GetPrintListProgress(out bool isRunning, out int added, out int processed);

        /// <summary>
        /// The approach thresholds are floats, while the detection windows below are bytes, so a
        /// window can only take values from 0 to 255.
        /// </summary>
        void SetAdvancedThreshold(float advancedThreshold);
        /// <summary>
        /// Sets the high threshold; GetThresholdHi reads it back as a float.
        /// </summary>
        void SetThresholdHi(float tresholdHi);
        /// <summary>
        /// Sets the low threshold; GetThresholdLo reads it back as a float.
        /// </summary>
        void SetThresholdLo(float tresholdLo);
        /// <summary>
        /// Sets the standard detection window as a byte, so values range from 0 to 255.
        /// </summary>
        void SetDetectionWindowStandard(byte defaultWindow);
        /// <summary>
        /// Sets the idle variant of the standard detection window, kept apart from the one set by
        /// SetDetectionWindowStandard.
        /// </summary>
        void SetDetectionWindowStandardIdle(byte defaultWindow);
        /// <summary>
        /// Sets the detection window used after Z motion, as a byte from 0 to 255.
        /// </summary>
        void SetAfterZMotionDetectionWindow(byte waitAfterZMotionWindow);
        /// <summary>
        /// Reads back the value set by SetThresholdHi.
        /// </summary>
        float GetThresholdHi();
        /// <summary>
        /// Reads back the value set by SetThresholdLo.
        /// </summary>
        float GetThresholdLo();
        /// <summary>
        /// Reads back the value set by SetAdvancedThreshold.
        /// </summary>
        float GetAdvancedThreshold();
        /// <summary>
        /// Reads back the value set by SetDetectionWindowStandard.
        /// </summary>
        byte GetDetectionWindowStandard();
        /// <summary>
        /// Reads back the value set by SetDetectionWindowStandardIdle.
        /// </summary>
        byte GetDetectionWindowStandardIdle();
        /// <summary>
        /// Reads back the value set by SetAfterZMotionDetectionWindow.
        /// </summary>
        byte GetAfterZMotionDetectionWindow();

        /// <summary>
        /// Selects the Buffer5Mode; AcsGetStateBuffer5 returns the buffer state as a separate type.
        /// </summary>
        void SetBuffer5Mode(Buffer5Mode buffer5Mode);
        /// <summary>
        /// The advanced minimum and maximum thresholds are set and read as floats, each through its
        /// own setter and getter pair.
        /// </summary>
        void SetAdvancedMinThreshold(float advancedThreshold);
        /// <summary>
        /// Reads back the value set by SetAdvancedMinThreshold.
        /// </summary>
        float GetAdvancedMinThreshold();
        /// <summary>
        /// Sets the advanced maximum threshold as a float.
        /// </summary>
        void SetAdvancedMaxThreshold(float advancedThreshold);
        /// <summary>
        /// Reads back the value set by SetAdvancedMaxThreshold.
        /// </summary>
        float GetAdvancedMaxThreshold();
        /// <summary>
        /// Takes a ushort, so the estimate is a whole number from 0 to 65535, while the getter
        /// returns a float.
        /// </summary>
        void SetAdvancedTriggerEstimate(ushort advancedThreshold);
        /// <summary>
        /// Returns a float although the setter takes a ushort, so comparisons against a written
        /// value should allow for the type change.
        /// </summary>
        float GetAdvancedTriggerEstimate();

        /// <summary>
        /// Resets the debug log; DbgLogGetStats and DbgLogReadBlock read from the same log.
        /// </summary>
        void DbgLogReset();
        /// <summary>
        /// Reports the data size and the buffer size through out parameters in one call.
        /// </summary>
        void DbgLogGetStats(out int dataSize, out int bufferSize);
        /// <summary>
        /// Returns one block of the debug log as a string per call, so reading the whole log takes
        /// repeated calls.
        /// </summary>
        string DbgLogReadBlock();

        /// <summary>
        /// Initializes the printing chamber temperature sensor, which the two methods below query.
        /// </summary>
        void PrintingChamberTemperatureSensorInit();
        /// <summary>
        /// Returns the sensor version as a single byte.
        /// </summary>
        byte GetPrintingChamberTemperatureSensorVersion();
        /// <summary>
        /// Returns the sensor reading as a float.
        /// </summary>
        float GetPrintingChamberTemperatureSensorRead();

    }
}
