namespace Telvanex.BotInterfaces;

/// <summary>
/// Splits the packed State integer into fields: script id in bits 20–23, action id in bits 14–19,
/// trigger id in bits 8–13 and trigger reason in bits 0–7.
/// </summary>
public struct ScriptData
{
    /// <summary>
    /// These are bit positions that fall inside the low byte returned by GetTriggerReason.
    /// </summary>
    public const int REASON_AGAIN_BIT = 3; // can "retrigger"
    public const int REASON_WAIT_BIT = 6; // need to wait till previous command is finished
    public int State { get; set; }
    public double Deflection { get; set; }
    public double ZPos { get; set; }

    public int GetScriptId()
    {
        // Example: for State 0x35C2A8 this gives script 3, action 23, trigger 2 and reason 0xA8.
        return (State & 0b1111_0000_0000_0000_0000_0000) >> 20;
    }

    public int GetActionId()
    {
        return (State & 0b1111_1100_0000_0000_0000) >> 14;
    }

    public int GetTriggerId()
    {
        return (State & 0b0011_1111_0000_0000) >> 8;
    }

    public int GetTriggerReason()
    {
        return (State & 0xFF);
    }
}
