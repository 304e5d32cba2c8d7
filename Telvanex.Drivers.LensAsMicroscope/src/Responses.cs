namespace Telvanex.Drivers;

/// <summary>
/// Table of expected replies, each giving the reply code, the payload size in bytes, a readable
/// name and a flag that is false only for the handshake. The fields are public static but not
/// readonly, so any caller can replace an entry for the whole driver. Several reply codes coincide
/// with their command letters, and some sizes differ from what the name suggests, such as five
/// bytes for focal power mode and 256 for an EEPROM read, so sizes should be checked against the
/// device before being changed.
/// </summary>
internal static class Responses
{
    /// <summary>
    /// Communication Error
    /// </summary> 
    public static Response CommunicationError = new("E", 1, "Communication Error", true);

    /// <summary>
    /// Handshake
    /// </summary> 
    public static Response Handshake = new("Ready", 0, "Handshake", false);
    
    /// <summary>
    /// Serial Number  - It needs to be programmed in the EEPROM in the factory and won't change with a reset.
    /// </summary> 
    public static Response SerialNumber = new("X", 8, "Serial Number", true);
    
    /// <summary>
    /// Firmware Type
    /// </summary>
    public static Response FirmwareType = new("H", 1, "Firmware Type ", true);
    
    /// <summary>
    /// Firmware Branch
    /// </summary>
    public static Response FirmwareBranch = new("F", 1, "Firmware Branch", true);

    /// <summary>
    /// Part Number Command
    /// </summary>
    public static Response PartNumberCommand = new("J", 3, "Part Number Command", true);
    
    /// <summary>
    /// Read back Curren - [A]
    /// </summary>
    public static Response GetCurrent = new("A", 2, "Get Current", true);
    
    /// <summary>
    /// Mode Selection Sinusoidal Signal
    /// </summary>
    public static Response ChangetoSinusoidalSignal = new("MSA", 0, "Change to Sinusoidal Signal", true);
    
    /// <summary>
    ///  Mode Selection Rectangular Signal
    /// </summary>
    public static Response ChangetoRectangularSignal = new("MQA", 0, "Change to Rectangular Signal", true);
    
    /// <summary>
    ///  Mode Selection Current mode
    /// </summary>
    public static Response ChangetoCurrentmode = new("MDA", 0, "Change to Current mode", true);
    
    /// <summary>
    ///  Get Signal Generator Upper Current Limit
    /// </summary>
    public static Response GetSignalGeneratorUpperCurrentLimit = new("PUA", 2, "Get Signal Generator Upper Current Limit", true);
    
    /// <summary>
    ///  Get Signal Generator Lower Current Limit
    /// </summary>
    public static Response GetSignalGeneratorLowerCurrentLimit = new("PLA", 2, "Get Signal Generator Lower Current Limit", true);

    /// <summary>
    ///  Get Signal Generator Frequency
    /// </summary>
    public static Response GetSignalGeneratorFrequency = new("PFA", 4, "Get Signal Generator Frequency", true);

    /// <summary>
    ///  Mode Selection Focal Power Controlled Mode
    /// </summary>
    public static Response ChangetoFocalPowerControlledMode = new("MCA", 5, "Change to Focal Power Controlled Mode", true);
    
    /// <summary>
    ///  Set Temperature Limits
    /// </summary>
    public static Response SetTemperatureLimits = new("PT", 5, "Set Temperature Limits", true);

    /// <summary>
    ///  Get  EEPROM Temperature Values
    /// </summary>
    public static Response GetEEPROMTemperatureValues = new("PO", 4, "Get  EEPROM Temperature Values", true);

    /// <summary>
    ///  Get Focal Power
    /// </summary>
    public static Response GetFocalPower = new("PD", 2, "Get Focal Power", true);
    
    /// <summary>
    ///  Read Currently Active Mode
    /// </summary>
    public static Response ReadCurrentlyActiveMode = new("MMA", 1, "This command will return the actual mode", true);

    /// <summary>
    ///  Mode Selection Analog Mode
    /// </summary>
    public static Response ChangetoAnalogMode = new("MAA", 0, "Change to Analog Mode.", true);
    
    /// <summary>
    ///  GPIO Toogle
    /// </summary>
    public static Response GPIOToogle = new("QTA", 0, "GPIO Toogle", true);
    
    /// <summary>
    ///  Get Max Output Current
    /// </summary>
    public static Response GetMaxOutputCurrent = new("CMA", 2, "Get Max Output Current", true);
    
    /// <summary>
    ///  Get Upper Software Current Limit
    /// </summary>
    public static Response GetUpperSoftwareCurrentLimit = new("CUA", 2, "Get Upper Software Current Limit", true);
    
    /// <summary>
    ///  Get Lower Software Current Limit
    /// </summary>
    public static Response GetLowerSoftwareCurrentLimit = new("CLA", 2, "Get Lower Software Current Limit", true);
    
    /// <summary>
    ///  Get calibration factor
    /// </summary>
    public static Response GetCalibrationFactor = new("CCA", 2, "Get calibration factor", true);

    /// <summary>
    ///  Temperate Reading
    /// </summary>
    public static Response TemperatureReading = new("TCA", 2, "Temperature Reading", true);

    /// <summary>
    ///  Get Status
    /// </summary>
    public static Response GetStatus = new("S", 4, "Get Status", true);
    
    /// <summary>
    ///  Firmware Version Read
    /// </summary>
    public static Response FirmwareVersionRead = new("V", 6, "Firmware Version Read", true);
        
    /// <summary>
    ///  Device ID Read
    /// </summary>
    public static Response DeviceIDRead = new("IR", 8, "Device ID  - Read", true);
    
    /// <summary>
    ///  Device ID  - Write
    /// </summary>
    public static Response DeviceIDWrite = new("IW", 8, "Device ID  - Write", true);
    
    /// <summary>
    ///  Analog Input Reading
    /// </summary>
    public static Response AnalogInputReading = new("GAA", 2, "Analog Input Reading", true);
    
    /// <summary>
    ///  Drift variables Command
    /// </summary>
    public static Response GetDriftVariables = new("OD", 18, "Get Drift Variables", true);
    
    /// <summary>
    ///  Interpoaltion Command
    /// </summary>
    public static Response InterpoaltionCommand = new("Y", 2, "Interpoaltion Command", true);
    
    /// <summary>
    ///  Read address from the EEPROM
    /// </summary>
    public static Response ReadaddressfromtheEEPROM = new("Z", 1, "Read address from the EEPROM", true);
    
    /// <summary>
    ///  Read EEPROM
    /// </summary>
    public static Response ReadEEPROM = new("D", 256, "Read EEPROM", true);
    
}
