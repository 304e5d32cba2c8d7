/*
 * Whether to keep or retract the cantilever, with explicit values 0 and 1.
 */
namespace Telvanex.Devices
{
    public enum RetractCantileverOptions
    {
        Keep = 0,
        Retract = 1
    }
}
