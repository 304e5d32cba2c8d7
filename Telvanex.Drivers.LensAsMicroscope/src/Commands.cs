/*
 * Describes firmware commands and holds the fixed set the dispatcher sends. Each Command has a
 * UTF-8 id, a fixed payload length, a count of trailing zero bytes, an optional Response the
 * dispatcher waits for, and a flag for appending the CRC-16. Encode builds the frame in that
 * order: id, payload, zero bytes, then the CRC if the flag is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Telvanex.Drivers
{
	[DebuggerDisplay("{Description}")]
	internal class Command
	{
		public string Description { get; }
		public int PayloadSize { get; }
		public Response? Response { get; }

		/// <summary>
		/// Holds the UTF-8 bytes of the id string passed to the constructor.
		/// </summary>
		private readonly byte[] commandId;
		private readonly bool hasCrc;
		/// <summary>
		/// This many zero bytes follow the payload in each frame; a new byte array starts zeroed,
		/// so no explicit fill is needed.
		/// </summary>
		private readonly int additionalDummyBytes;

		public Command(string commandId, int payloadSize, int additionalDummyBytes, string name, Response? response = null, bool hasCrc = true)
		{
			this.commandId = Encoding.UTF8.GetBytes(commandId);
			PayloadSize = payloadSize;
			Description = name;
			this.hasCrc = hasCrc;
			Response = response;
			this.additionalDummyBytes = additionalDummyBytes;
		}

		public Command(string commandId, int payloadSize, string name, Response? response = null, bool hasCrc = true)
			: this(commandId, payloadSize, 0, name, response, hasCrc)
		{ }

		/// <summary>
		/// Throws unless the payload length equals PayloadSize. Example: GetCurrent ("Ar", payload
		/// 0, 2 zero bytes) gives 'A','r',0,0 plus 2 CRC bytes, 6 in all.
		/// SetSignalGeneratorUpperCurrentLimit ("PwUA", 2, 2) gives 4+2+2 bytes plus the CRC, 10 in
		/// all.
		/// </summary>
		public byte[] Encode(byte[] payload)
		{
			if (PayloadSize != payload.Length)
			{
				throw new ArgumentException($"the size of the payload must match the command's expected payload size (expected: {PayloadSize} - actual: {payload.Length}; command: {Encoding.UTF8.GetString(commandId)}");
			}

			var data = new byte[commandId.Length + PayloadSize + additionalDummyBytes];
			Array.Copy(commandId, data, commandId.Length);
			Array.Copy(payload, 0, data, commandId.Length, PayloadSize);
			if (hasCrc)
			{
				return CRC.IBM16.AddCrc(data);
			}
			else
			{
				return data;
			}
		}
	}

	/// <summary>
	/// A five-argument call with three leading ints selects the constructor with zero bytes, for
	/// example GetCurrent. With two ints, the count of zero bytes is 0.
	/// </summary>
	internal static class Commands
	{
		/// <summary>
		/// The handshake is the only command sent without a CRC, so its frame is exactly the 5
		/// bytes of "Start". Connect sends it with a 10 s timeout.
		/// </summary>
		public static Command Handshake = new Command("Start", 0, "Handshake", Responses.Handshake, false);
		public static Command SerialNumber = new Command("X", 0, "Serial Number", Responses.SerialNumber);
		public static Command FirmwareType = new Command("H", 0, "Firmware Type ", Responses.FirmwareType);
		public static Command FirmwareBranch = new Command("F", 0, "Firmware Branch", Responses.FirmwareBranch);
		public static Command PartNumberCommand = new Command("J", 0, "Part Number Command", Responses.PartNumberCommand);
		/// <summary>
		/// No expected Response is given, so the dispatcher waits 20 ms after writing and returns
		/// ResponsePackage.None.
		/// </summary>
		public static Command SetCurrent = new Command("Aw", 2, "Set Current");
		public static Command GetCurrent = new Command("Ar", 0, 2, "Get Current", Responses.GetCurrent);
		public static Command ChangetoSinusoidalSignal = new Command("MwSA", 0, "Change to Sinusoidal Signal", Responses.ChangetoSinusoidalSignal);
		public static Command ChangetoRectangularSignal = new Command("MwQA", 0, "Change to Rectangular Signal", Responses.ChangetoRectangularSignal);
		public static Command ChangetoCurrentmode = new Command("MwDA", 0, "Change to Current mode", Responses.ChangetoCurrentmode);
		public static Command GetSignalGeneratorUpperCurrentLimit = new Command("PrUA", 0, 4, "Get Signal Generator Upper Current Limit", Responses.GetSignalGeneratorUpperCurrentLimit);
		public static Command SetSignalGeneratorUpperCurrentLimit = new Command("PwUA", 2, 2, "Set Signal Generator Upper Current Limit");
		public static Command GetSignalGeneratorLowerCurrentLimit = new Command("PrLA", 0, 4, "Get Signal Generator Lower Current Limit", Responses.GetSignalGeneratorLowerCurrentLimit);
		public static Command SetSignalGeneratorLowerCurrentLimit = new Command("PwLA", 2, 2, "Set Signal Generator Lower Current Limit");
		public static Command GetSignalGeneratorFrequency = new Command("PrFA", 0, 4, "Get Signal Generator Frequency", Responses.GetSignalGeneratorFrequency);
		public static Command SetSignalGeneratorFrequency = new Command("PwFA", 4, "Set Signal Generator Frequency");
		public static Command ChangetoFocalPowerControlledMode = new Command("MwCA", 0, "Change to Focal Power Controlled Mode", Responses.ChangetoFocalPowerControlledMode);
		public static Command SetTemperatureLimits = new Command("PwTA", 4, "Set Temperature Limits", Responses.SetTemperatureLimits);
		public static Command GetEEPROMTemperatureValues = new Command("PrOA", 0, 4, "Get  EEPROM Temperature Values", Responses.GetEEPROMTemperatureValues);
		public static Command SetEEPROMTemperatureValues = new Command("PwOA", 4, "Set EEPROM Temperature Values");
		public static Command GetFocalPower = new Command("PrDA", 0, 4, "Get Focal Power", Responses.GetFocalPower);
		public static Command SetFocalPower = new Command("PwDA", 2, 2, "Set Focal Power");
		public static Command ReadCurrentlyActiveMode = new Command("MMA", 0, "Read Currently Active Mode", Responses.ReadCurrentlyActiveMode);
		public static Command ChangetoAnalogMode = new Command("MwAA", 0, "Change to Analog Mode", Responses.ChangetoAnalogMode);
		public static Command GPIOToogle = new Command("QwTA", 1, "GPIO Toogle", Responses.GPIOToogle);
		/// <summary>
		/// The dispatcher expects a reply that the GetMaxOutputCurrent Response can decode. The
		/// other current-limit and calibration setters below are paired with their getter's
		/// Response in the same way.
		/// </summary>
		public static Command SetMaxOutputCurrent = new Command("CwMA", 2, "Set Max Output Current", Responses.GetMaxOutputCurrent);
		public static Command GetMaxOutputCurrent = new Command("CrMA", 0, 2, "Get Max Output Current", Responses.GetMaxOutputCurrent);
		public static Command SetUpperSoftwareCurrentLimit = new Command("CwUA", 2, "Set Upper Software Current Limit", Responses.GetUpperSoftwareCurrentLimit);
		public static Command GetUpperSoftwareCurrentLimit = new Command("CrUA", 0, 2, "Get Upper Software Current Limit", Responses.GetUpperSoftwareCurrentLimit);
		public static Command SetLowerSoftwareCurrentLimit = new Command("CwLA", 2, "Set Lower Software Current Limit", Responses.GetLowerSoftwareCurrentLimit);
		public static Command GetLowerSoftwareCurrentLimit = new Command("CrLA", 0, 2, "Get Lower Software Current Limit", Responses.GetLowerSoftwareCurrentLimit);
		public static Command SetCalibrationFactor = new Command("CwCA", 2, "Set calibration factor", Responses.GetCalibrationFactor);
		public static Command GetCalibrationFactor = new Command("CrCA", 0, 2, "Get calibration factor", Responses.GetCalibrationFactor);
		public static Command TemperatureReading = new Command("TCA", 0, "Temperature Reading", Responses.TemperatureReading);
		public static Command GetStatus = new Command("Sr", 0, "Get Status", Responses.GetStatus);
		public static Command ReadaddressfromtheEEPROM = new Command("Zr", 1, "Read address from the EEPROM", Responses.ReadaddressfromtheEEPROM);
		public static Command FirmwareVersionRead = new Command("V", 0, "Firmware Version Read", Responses.FirmwareVersionRead);
		public static Command DeviceIDRead = new Command("IR", 0, 8, "Device ID  - Read", Responses.DeviceIDRead);
		/// <summary>
		/// Sends an 8-byte payload, matching the 8 zero bytes that DeviceIDRead appends.
		/// </summary>
		public static Command DeviceIDWrite = new Command("IW", 8, "Device ID  - Write", Responses.DeviceIDWrite);
		public static Command AnalogInputReading = new Command("GAA", 0, "Analog Input Reading", Responses.AnalogInputReading);
		public static Command InterpoaltionCommand = new Command("Y", 4, "Interpoaltion Command", Responses.InterpoaltionCommand);
		/// <summary>
		/// The dispatcher waits for a reply decoded with the ReadaddressfromtheEEPROM Response.
		/// </summary>
		public static Command WritebytetoEEPROM = new Command("Zw", 2, "Write byte to EEPROM", Responses.ReadaddressfromtheEEPROM);
		/// <summary>
		/// Sends 'D' followed by one zero byte and the CRC.
		/// </summary>
		public static Command ReadEEPROM = new Command("D", 0, 1, "Read EEPROM", Responses.ReadEEPROM);
	}
}
