/*
 * Result of Response.Decode; failed states carry an empty payload.
 */
namespace Telvanex.Drivers;

internal enum ResponseStates
{
    Ok,
    CrcCheckFailed,
    UnexpectedPayloadSize,
}
