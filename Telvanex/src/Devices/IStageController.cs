using System;
using System.Collections.Generic;
using System.Threading;
using static Telvanex.Devices.Bot;
using Telvanex.Actions.Print3D;
using Telvanex.PPI;
using Telvanex.ProjectViewer;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Spectroscopy;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using static Telvanex.Devices.LockManager;

namespace Telvanex.Devices
{
    /// <summary>
    /// Interface through which all the commands to the stage (BOT) are routed.
    /// </summary>
    public interface IStageController : IDisposable
    {
        /// <summary>
        /// Allowed Z travel; Z targets are expected to fall inside it.
        /// </summary>
        Range<Length> ZRange { get; }
        /// <summary>
        /// Raised with two lengths per readout.
        /// </summary>
        event Action<Length, Length>  PositionReadout;
        /// <summary>
        /// Frequency of the raw sampling stream. Set using method <see cref="EnterRawSampling"/> to 'active'
        /// during execution of some commands (not all of them are using this device).
        /// </summary>
        double ScriptingSamplingFrequency { get; }

        /// <summary>
        /// Sampling frequency (in Hz) of the raw data generating device. For all commands
        /// that depend on the samling rate, this parameter will provide proper sampling to disk.
        /// </summary>
        /// <remarks> Raw for Z: 3 bits. Dwell times: int[1..200000] --> 5 us, 0.1 s. </remarks>
        double RawSamplingFrequency { get; }

        /// <summary>
        /// Coordinate system used to map stage and substrate positions.
        /// </summary>
        CoordinateSystem CoordinateSystem { get; }

        /// <summary>
        /// Builder used to compose a new spectroscopy.
        /// </summary>
        ISpectroscopyBuilder SpectroscopyBuilder { get; }

        /// <summary>
        /// Cantilever currently loaded onto the instrument. It is neccessary to assign "a cantilever" to each mounted
        /// piezoelectric inspection tip as this property is used to calculate work of adhesion values from registered spectra.
        /// </summary>
        ICantileverProperties ActiveCantilever { get; }

        /// <summary>
        /// Each command is an AfmCmd that can be passed to Lock to hold it exclusively.
        /// </summary>
        AfmCmd SpecCmd { get; }
        AfmCmd AdvanceCmd { get; }
        AfmCmd HomeCmd { get; }
        AfmCmd RetractCmd { get; }

        /// <summary>
        /// Continuous streams of position and deflection samples.
        /// </summary>
        SignalStream<Pos3D> XYZPos { get; }
        SignalStream<ADCValues> DeflectionStream { get; }

        /// <summary>
        /// Bot settings currently in effect.
        /// </summary>
        IBotSettings ActiveConfiguration { get; }

        /// <summary>
        /// Time gripper needs for closing (in s)
        /// </summary>
        Time CloseGripperDuration { get; }

        /// <summary>
        /// Retrieve last feedback received by induction sensors on x,y,z. 
        /// Please beware that this is an asynchronous query to the stage
        /// which will send back a position readout as soon as it receives the
        /// respective message.
        /// </summary>
        /// <returns>Absolute position of the stage.</returns>
        Pos3D GetCurrentStagePos();

        /// <summary>
        /// Retrieve last feedback received by induction sensors on z. 
        /// Please beware that this is an asynchronous query to the stage
        /// which will send back a position readout as soon as it receives the
        /// respective message.
        /// </summary>
        /// <returns>Absolute position of the stage.</returns>
        Length GetCurrentZ();

        /// <summary>
        /// The current XYRange of the movable parts of the instrument.
        /// This might change as other hardware components (aside what we know as a microscope) are plugged in.
        /// </summary>
        /// <returns>A range object which can be compared to a positional value</returns>
        PosRange2D GetXYRange();


        /// <summary>
        /// Move in xy direction. The favoured function for all required xy movements.
        /// </summary>
        /// <param name="target">Target</param>
        void MoveXY(Pos2D target, CancellationToken? ct = null);

        /// <summary>
        /// Just moves in the XY direction. 
        /// </summary>
        /// <param name="p">Target in µm</param>
        /// <param name="speed">speed (um/s)</param>
        /// <param name="ct"></param>
        void MoveXY(Pos2D p, Velocity speed, CancellationToken? ct = null);

        /// <summary>
        /// Moves to a named position instead of coordinates.
        /// </summary>
        void MoveXY(SpecialXYPositions pos, CancellationToken? ct = null);


        /// <summary>
        /// Begin prefix and no cancellation token: starts the move with separate X and Y speeds.
        /// </summary>
        void BeginMoveXY(Pos2D target, Velocity velocityX, Velocity velocityY);
        /// <summary>
        /// Just moves in the Z direction. No spectroscopy control is vorgiven!
        /// </summary>
        /// <param name="l">Target in µm</param>
        /// <param name="ct">Cancellationtoken</param>
        void MoveZ(Length l, CancellationToken? ct = null);


        /// <summary>
        /// Just moves in the Z direction. No spectroscopy control is vorgiven!
        /// </summary>
        /// <param name="l">Target</param>
        /// <param name="ct">Target</param>
        void MoveZ(Length l, Velocity v, CancellationToken? ct = null);

        /// <summary>
        /// Moves to a named Z position.
        /// </summary>
        void MoveZ(SpecialZPositions pos, CancellationToken? ct = null);

        /// <summary>
        /// Just moves in the Z direction. No spectroscopy control is vorgiven!
        /// </summary>
        /// <param name="l">Target in µm</param>
        /// <param name="ct">Target</param>
        void MoveZDirectly(Length l, CancellationToken? ct = null);

        /// <summary>
        /// Just moves in the Z direction. No spectroscopy control is vorgiven!
        /// </summary>
        /// <param name="l">Target</param>
        /// <param name="ct">CancellationToken</param>
        void MoveZDirectly(Length l, Velocity speed, CancellationToken? ct = null);

        /// <summary>
        /// Stops any movement.
        /// </summary>
        void StopMoveXY();

        /// <summary>
        /// Stops any movement.
        /// </summary>
        void StopMoveXYZ();

        /// <summary>
        /// Stops any movement.
        /// </summary>
        void StopMoveZ();

        /// <summary>
        /// Sorry, this might cause non-recoverable errors in hardware!
        /// Use this function only, where absolutely necessary. In most
        /// cases, the generic interface functions should be sufficient.
        /// </summary>
        void EnableBacklashCompensation();

        /// <summary>
        /// Sorry, this might cause non-recoverable errors in hardware!
        /// Use this function only, where absolutely necessary. In most
        /// cases, the generic interface functions should be sufficient.
        /// </summary>
        void DisableBacklashCompensation();

        /// <summary>
        /// Returns a lock handle for the given command; release it when done so other callers can
        /// use the command.
        /// </summary>
        ILockControl Lock(AfmCmd cmd);

        /// <summary>
        /// Asynchronous errors come back through the handler instead of being thrown here. The
        /// worktable may be null.
        /// </summary>
        void Connect(Action<Exception> asynchErrorHandlerm, bool isLatexCoverPresent, Worktable.Worktable worktable = null);

        /// <summary>
        /// Called after Connect so the stage is set up on an open link.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Begin capturing the XY and Z feedback streams. The parameters define
        /// the output frequency.
        /// Warning: If the Frequency is 20kHz, each output row has 1ms, so the
        /// amount of data an device may have to sent back can be substantially
        /// large. This hat to be taken into account when implementing the device
        /// interface.
        /// </summary>
        /// <param name="outputAction">receives the captured output</param>
        void BeginDeviceCapture(Action<double, double, int> outputAction);

        /// <summary>
        /// Ends the capturing of the feedback sampler streams.
        /// </summary>
        void CloseDeviceStreamCapture();

        /// <summary>
        /// Initialize XYZ in the required order ( used by Recoveryprocess only).
        /// Xy first then Z
        /// </summary>
        void InitializeXYIfRequired();
        /// <summary>
        /// Per the recovery order above, call this after InitializeXYIfRequired.
        /// </summary>
        void InitializeZ();

        /// <summary>
        /// Read Firmware-Version of Squiggle.
        /// </summary>
        /// <returns>Firmware-Version as string.</returns>
        string ReadSquiggleFirmwareVersion();

        /// <summary>
        /// Adds an external Cmd.
        /// Used in Testing.
        /// </summary>
        /// <param name="contentLvlCmd">External Cmd.</param>
        void AddExternalCmd(AfmCmd contentLvlCmd);

        /// <summary>
        /// Waits, till the Approach has confirmed the early termination.
        /// Ends the Approach as soon as possible, but after the at least one setpoint above the threshold
        /// had been recorded.
        /// </summary>
        void EndApproach();

        /// <summary>
        /// Cancels Approach without recording any setpoint.
        /// May skip the cancellation claibration, so that it is only safe to invoke in the case that any setpoint will be lost anyway.
        /// 
        /// Used by normal spectroscopy to cancel approach after the user has cancelled during feedback stop / fulltrace.
        /// </summary>
        void CancelApproach();
        /// <summary>
        /// These diagnostic reads return their readings as text.
        /// </summary>
        string ReadPowerConsumption();
        string GetRs232Stats();
        string ReadHumidityAndTemperature();
        string ReadHeadEEPROM();
        void StopMoveX();
        void StopMoveY();
        void DropProbe();
        bool IsProbePresent();
        /// <summary>
        /// Lock without a command argument, next to the per-command overload above.
        /// </summary>
        ILockControl Lock();
        void OpenGripper();
        void CloseGripper();
        /// <summary>
        /// Begin variant returns before closing ends; CloseGripperDuration gives the time to wait.
        /// </summary>
        void BeginCloseGripper();
        void LaserOff();
        void LaserOn();
        /// <summary>
        /// Sends a raw signal word to the stage.
        /// </summary>
        void SetSignal(uint signal);

        /// <summary>
        /// Turns a deflection into an absolute deflection value.
        /// </summary>
        Deflection ToAbsVDeflection(Deflection deflection);
        /// <summary>
        /// Blocks for the action with the given tag and reports why it ended.
        /// </summary>
        ActionEndReason WaitForActionEnd(string tag);

        /// <summary>
        /// Waits for a start of a script and for its finishing.
        /// Both events are recorded during the spec run and are used to
        /// decide whether the script had been stopped by the user or had been
        /// regularly finished after stop.
        /// </summary>
        void WaitForScriptEnd();

        /// <summary>
        /// Runs the spec list
        /// </summary>
        void RunPrintList();

        /// <summary>
        /// Runs a spectroscopy script using the provided list of key / value pairs
        /// </summary>
        /// <param name="cfg">Configuration settings, each pair corresponds to one line</param>
        /// <param name="specRecordingOptions">Options regarding how the spec shall be recorded</param>
        void RunSpec(IList<Tuple<string, string>> cfg, SpecRecordingOptions specRecordingOptions);

        /// <summary>
        /// Stops the print list
        /// </summary>
        void StopPrintList();

        /// <summary>
        /// Checks the status of spec list executor
        /// </summary>
        /// <param name="isRunning">True if the print List is being executed</param>
        /// <param name="added">Number of PointSets added to spec list</param>
        /// <param name="processed">Number of processed Pointsets in spec list</param>
        void GetPrintListProgress(out bool isRunning, out int added, out int processed);

        /// <summary>
        /// Y can be disabled apart from X.
        /// </summary>
        void DisableY();
        void EnableY();

        /// <summary>
        /// Returns an int, so callers learn from the count how many points were taken.
        /// </summary>
        int TryAddPoints(IEnumerable<Pos3D> points);

        /// <summary>
        /// Switches to raw sampling so GetRawBlock can deliver data at RawSamplingFrequency.
        /// </summary>
        void EnterRawSampling();

        /// <summary>
        /// Call after EnterRawSampling.
        /// </summary>
        RawSamplingInfo GetRawBlock();

        /// <summary>
        /// Switches back to scripting, where ScriptingSamplingFrequency applies.
        /// </summary>
        void EnterScripting();

        /// <summary>
        /// Sets the height used for the retract step.
        /// </summary>
        void SetAcsRetractHeight(Length height);

        /// <summary>
        /// True while the height set above is still pending.
        /// </summary>
        bool IsWaitingForAcsRetractHeight();
        /// <summary>
        /// Recovery after a power loss.
        /// </summary>
        void RecoverPowerLoss();

        /// <summary>
        /// The thresholds are floats in raw units without a unit type.
        /// </summary>
        void SetAdvancedThreshold(float advancedThreshold);

        /// <summary>
        /// Pairs with SetThresholdLo; keep the high threshold at or above the low one.
        /// </summary>
        void SetThresholdHi(float tresholdHi);

        void SetThresholdLo(float tresholdLo);

        /// <summary>
        /// Detection windows are single bytes, so values range 0 to 255.
        /// </summary>
        void SetDetectionWindowStandard(byte defaultWindow);

        void SetDetectionWindowStandardIdle(byte defaultWindow);

        /// <summary>
        /// Window applied after a Z motion, apart from the standard and idle windows.
        /// </summary>
        void SetAfterZMotionDetectionWindow(byte waitAfterZMotionWindow);

        /// <summary>
        /// Getters return the values currently in effect on the stage.
        /// </summary>
        float GetThresholdHi();

        float GetThresholdLo();

        float GetAdvancedThreshold();

        byte GetDetectionWindowStandard();

        byte GetDetectionWindowStandardIdle();

        byte GetAfterZMotionDetectionWindow();

        /// <summary>
        /// Min and max bound the advanced threshold; keep the minimum at or below the maximum.
        /// </summary>
        void SetAdvancedMinThreshold(float minThreshold);

        float GetAdvancedMinThreshold();

        void SetAdvancedMaxThreshold(float maxThreshold);

        float GetAdvancedMaxThreshold();

        /// <summary>
        /// Set takes a ushort while Get returns a float, so read values may not match the written
        /// type.
        /// </summary>
        void SetAdvancedTriggerEstimate(ushort triggerEstimate);

        float GetAdvancedTriggerEstimate();

        /// <summary>
        /// Selects the mode for buffer 5.
        /// </summary>
        void SetBuffer5Mode(Buffer5Mode buffer5Mode);
        /// <summary>
        /// Call before reading the chamber sensor version or value.
        /// </summary>
        void PrintingChamberTemperatureSensorInit();
        byte GetPrintingChamberTemperatureSensorVersion();
        float GetPrintingChamberTemperatureSensorRead();
        /// <summary>
        /// Returns the firmware version as text.
        /// </summary>
        string GetFwVersion();
        string GetAcsVersion();
    }
}
