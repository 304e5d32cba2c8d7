/*
 * Bit flags for status errors, each value its own bit.
 */
using System;

namespace Telvanex.Drivers; 

/// <summary>
/// Values combine: 0b101 means LensCommunicationError and NoTemperatureLimits.
/// </summary>
[Flags]
internal enum ErrorStatus : uint
{
    LensCommunicationError = 0b1,
    NoOrFaultyEEPROM = 0b10,
    NoTemperatureLimits = 0b100,
    CannotHoldFocalLength = 0b1000,
    FocalLengthInversion = 0b10000,
    TemperatureOutsideProductRange = 0b100000,
    FocalLengthOutsideFirmwareRange = 0b1000000,
    TemperatureOutsideFirmwareRange = 0b10000000,
    IncompatibleLens = 0b100000000,
}
