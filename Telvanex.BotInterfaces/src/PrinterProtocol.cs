namespace Telvanex.PPI;

// The numeric codes below are this tree's own: the firmware's numbers are not in the code base. The
// driver (Telvanex.Drivers) and the stand-in board (stubs/WinUsb) both use these enums, so they agree on the wire.

/// <summary>
/// Commands of the main controller board; each goes on the wire as a 16-bit id.
/// </summary>
public enum PrinterCommand : short
{
    AddScript = 1,
    AdvCtrlMaxThresholdGet,
    AdvCtrlMaxThresholdSet,
    AdvCtrlMinThresholdGet,
    AdvCtrlMinThresholdSet,
    AdvCtrlThresholdGet,
    AdvCtrlThresholdSet,
    AdvCtrlTrigerEstimationThresholdGet,
    AdvCtrlTrigerEstimationThresholdSet,
    AfmStateControl,
    AfmStateRequest,
    BeginRawSamplingCmd,
    BoardReset,
    CalibrateMotor,
    CheckDevicePresence,
    CmdFakeLaserSignalOff,
    CmdFakeLaserSignalOn,
    CtrlDetectionWindowGet,
    CtrlDetectionWindowSet,
    CtrlIdleDetectionWindowGet,
    CtrlIdleDetectionWindowSet,
    CtrlLaser,
    CtrlLed,
    CtrlThresholdGetHi,
    CtrlThresholdGetLo,
    CtrlThresholdSetHi,
    CtrlThresholdSetLo,
    CtrlWindowAfterZMotionGet,
    CtrlWindowAfterZMotionSet,
    CtrlbAcsAddPopWaypoint,
    CtrlbAcsBeginPopSetup,
    CtrlbAcsEndPopSetup,
    CtrlbAcsGetApproachZ,
    CtrlbAcsGetStateBuffer5,
    CtrlbAcsSetBuffer5Mode,
    CtrlsaBeginMove,
    CtrlsaBeginMoveXY,
    CtrlsaGetInitStatus,
    CtrlsaGetSerialNumber,
    CtrlsaInitStage,
    CtrlsaIsBusy,
    CtrlsaReadAxisRange,
    CtrlsaReadPosData,
    CtrlsaRetractGet,
    CtrlsaRetractSet,
    CtrlsaSetMode,
    CtrlsaSetMoveComplete,
    CtrlsaStop,
    DbgLogGetStats,
    DbgLogReadBlock,
    DbgLogReset,
    DeleteScript,
    EndRawSamplingCmd,
    FileLoad,
    FileWriteLine,
    FileWriteStart,
    FileWriteStop,
    FreeScriptSpace,
    GetAcsVersion,
    GetData,
    GetDebugData,
    GetErrInfo,
    GetFwVersion,
    GetMotor2Position,
    GetMotorPositionErrorThreshold,
    GetMotorPostion,
    GetMotorVersion,
    GripperAutoGrip,
    GripperCtrl,
    IsProbePresent,
    LaserAlignerSetControlMode,
    LaserSweep,
    ManualInit,
    MirrorSetControlMode,
    MirrorSweep,
    PrintListAddPoints,
    PrintListControl,
    PrintListGetProgress,
    PtcSensor1GetVersion,
    PtcSensor1Init,
    PtcSensor1ReadTemp,
    ReadADCs,
    ReadAnalogIo,
    ReadCpuClockInfo,
    ReadEeprom,
    ReadFlash,
    ReadIoCounters,
    ReadPowerSensors,
    ReadRHSensors,
    ReadRawData,
    ReadSamplingFrequency,
    ReadWriteDigitalIo,
    RequestInterfaceVersion,
    RunScriptCommand,
    SetBacklashCompensation,
    SetClearUserSignal,
    SetDeflectionOffset,
    SetMotor2Postion,
    SetMotorPostion,
    SetNetworkConfig,
    Test0,
    Test1,
    WriteDigitalIo,
    WriteFlash,
}

/// <summary>
/// The error field of a reply (int32); 0 means the command succeeded.
/// </summary>
public enum PrinterError
{
    NoError = 0,
    AxisMoveOutOfRange = 20,
    SelfDestructEnabled = 99,
}

/// <summary>
/// The one byte AfmStateRequest answers; the same numbers as the AfmStateControl modes.
/// </summary>
public enum PrinterAfmStateRequestResponse : byte
{
    Idle = 1,
    Scripting = 2,
}

/// <summary>
/// State of the motion controller's buffer 5 (one byte).
/// </summary>
public enum AcsBufferState : byte
{
    WaitingForInput = 1,
}

/// <summary>
/// What buffer 5 of the motion controller does (sent as one byte).
/// </summary>
public enum Buffer5Mode : byte
{
    Off,
    Z,
    SignalFast,
    TriggerOutput,
    Unmodified,
    TrackingBuffer5Data,
    IgnoreBuffer5Data,
}
