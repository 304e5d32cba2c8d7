/*
 * Lists the device operations a bot command tool needs: connecting, switching modes, reading error
 * text, setting network addresses, and reading or setting the ACS retract and buffer-5 state.
 */
using Telvanex.PPI;

namespace Telvanex.BotInterfaces;

public interface IRequiredByBotCommandTool
{
    void Connect();
    void Disconnect();

    void EnterIdle();
    void EnterScripting();
    void EnterRawSampling();

    string GetErrInfo();
    void SetNetworkConfig(uint ip, uint netmask, uint xyzIP);
    void AcsSetRetract(double valueMillimeter);
    string AcsGetRetract();
    AcsBufferState AcsGetStateBuffer5();
}
