/*
 * Declares everything a firmware commander needs from a device: connection and idle/scripting
 * modes, motors, laser, sensors, head EEPROM, debug log, files, scripts and ACS PoP waypoints.
 * Connect, Disconnect, EnterIdle and GetErrInfo have the same signatures as in the other two
 * interfaces, so one class could implement all three.
 */
using Telvanex.PPI;
using System.Collections.Generic;
using System.IO;

namespace Telvanex.BotInterfaces;

public interface IRequiredByFirmwareCommander
{
    void CalibrateMotor(int axis, int calibrationType);
    void Connect();
    uint Crc32(byte[] message);
    void DbgLogGetStats(out int dataSize, out int bufferSize);
    string DbgLogReadBlock();
    void DbgLogReset();
    void Disconnect();
    void EnterIdle();
    void EnterScripting();
    List<ScriptData> GetData();
    string GetErrInfo();
    string GetFwVersion();
    string GetAcsVersion();
    float GetMotorPos(int axis);
    /// <summary>
    /// Both results come back through out parameters instead of a return value.
    /// </summary>
    void GetMotorPosErrorThreshold(int axis, out byte flag, out int threshold);
    bool IsInIdle();
    bool IsInScripting();
    /// <summary>
    /// Callers that omit unsafeOn pass false.
    /// </summary>
    void LaserCtrl(bool on, bool unsafeOn = false);
    void ManualInit(byte deviceId);
    byte[] ReadHeadEeprom(char offset, char count);
    void ReadPwrSensor(out float temperature, out float current);
    void Reboot();
    void RunScript();
    void RunScript(byte id);
    void SetBuffer5Mode(Buffer5Mode buffer5Mode);
    void SetMotorPos(int axis, float target);
    void UpdateLatestPos();
    void WriteFile(string fileName, Stream r);
    void WriteFile(string fileName, byte[] content);
    /// <summary>
    /// The script id comes back through newId as a char, while RunScript and DeleteScript take a
    /// byte id.
    /// </summary>
    void WriteScript(string script, out char newId);
    void DeleteScript(byte id);

    void AcsBeginPoPSetup();
    void AcsEndPoPSetup();
    void AcsAddPoPWaypoint(double xPos, double yPos, double zPos);

    void Test0();
    void Test1();

    void CmdFakeLaserSignalOn();
    void CmdFakeLaserSignalOff();
}
