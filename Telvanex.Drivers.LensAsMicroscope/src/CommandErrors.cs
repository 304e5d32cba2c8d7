/*
 * Distinct command error codes one to four, not combinable flags.
 */
namespace Telvanex.Drivers; 

internal enum CommandErrors : uint
{
    CommandCrcFailed = 0b0001,
    CommandNotAvailable = 0b0010,
    CommandNotRecoginzed = 0b0011,
    LensIncompatibleWithFirmware = 0b0100,

}
