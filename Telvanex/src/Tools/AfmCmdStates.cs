/*
 * Command states from SysUnavailable, which is zero, through Disabled, Idle, Running and Stopping.
 */
namespace Telvanex.Tools
{
    public enum AfmCmdStates
    {
        SysUnavailable,
        Disabled,
        Idle,
        Running,
        Stopping
    }
}
