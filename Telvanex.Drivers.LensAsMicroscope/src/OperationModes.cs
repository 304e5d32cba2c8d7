namespace Telvanex.Drivers; 

/// <summary>
/// Individual drivers may extend this list if they support additional modes. However, the extended modes should got into another enum, and also bez not present in teh driver object.
/// </summary>
public enum OperationModes
{
    /// <summary>
    /// Mode values are written in binary to match how the device encodes them, and extended modes
    /// are kept in a separate enum so that this shared list stays stable.
    /// </summary>
    Current = 0b000,
}
