/*
 * Drives a controller board over a byte command protocol. Each public method packs its arguments
 * with BitConverter in host byte order and sends a PrinterCommand id through the private
 * SendReceive to a CmdDispatcher. It then decodes the reply bytes, usually after checking their
 * length. The constructor builds the dispatcher, and Connect opens it with the asynchronous error
 * handler, so commands belong between Connect and Disconnect or Dispose. A few fields carry state
 * between calls: the script id from WriteScript, the ring position and size that UpdateLatestPos
 * sets and GetData advances, the raw word counter of GetRawData, and the last deflection that
 * SetDeflectionOffset sends. The nested HeadCfg struct converts the head configuration block to
 * and from bytes.
 */
#nullable disable
using Telvanex.BotInterfaces;
using Telvanex.PPI;
using Telvanex.Shared.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Telvanex.Drivers
{
    /// <summary>
    /// The class takes no locks, so callers should not interleave GetData, GetRawData or
    /// WriteScript with RunScript from several threads, because these read and update shared
    /// position and id fields.
    /// </summary>
    public class AfmController : IAfmController, IRequiredByFirmwareUpdater, IRequiredByFirmwareCommander, IRequiredByBotCommandTool, IDisposable
    {
        /// <summary>
        /// Fixed layout of the head configuration block: Header at bytes 0–7, FormatVersion at
        /// 8–11, Type at 12–15, Serial at 16–23, then 4-byte floats from 0x18 (24) to 0x2C (44).
        /// CurrentSensorRes exists only in version 4, which fills exactly Size = 48 bytes, while
        /// version 3 ends at byte 44.
        /// </summary>
        public struct HeadCfg
        {
            public string Header;
            public int FormatVersion;
            public string Type;
            public Int64 Serial;
            public Single SquiggleXMax;
            public Single SquiggleYMax;

            public Single SquiggleXCenter;
            public Single SquiggleYCenter;

            public Single SldConsumption;
            public Single CurrentSensorRes;

            /// <summary>
            /// Byte count requested by ReadHeadEepromReturnConfig and the minimum length FromBytes
            /// accepts for either version.
            /// </summary>
            public const int Size = 48;

            /// <summary>
            /// Length is checked before the version, so even a version-3 block must be at least 48
            /// bytes long. Header and FormatVersion are assigned before an unknown version throws.
            /// For version 3, CurrentSensorRes keeps whatever value the struct already held, which
            /// is 0 on the fresh HeadCfg that ReadHeadEepromReturnConfig creates.
            /// </summary>
            public void FromBytes(byte[] data)
            {
                if (data.Length < Size){throw new ArgumentException("Data block is too short (" + data.Length + ")");}

                // Header and Type are decoded as UTF-8 here but encoded as ASCII in ToBytes; for
                // plain ASCII text the two agree byte for byte.
                Header = Encoding.UTF8.GetString(data.Take(8).ToArray());
                FormatVersion = BitConverter.ToInt32(data, 8);

                if(FormatVersion == 3)
                {
                    Type = Encoding.UTF8.GetString(data.Skip(12).Take(4).ToArray());
                    Serial = BitConverter.ToInt64(data, 16);

                    SquiggleXMax = BitConverter.ToSingle(data, 0x18);
                    SquiggleYMax = BitConverter.ToSingle(data, 0x1C);

                    SquiggleXCenter = BitConverter.ToSingle(data, 0x20);
                    SquiggleYCenter = BitConverter.ToSingle(data, 0x24);

                    SldConsumption = BitConverter.ToSingle(data, 0x28);

                }
                else if(FormatVersion == 4)
                {
                    Type = Encoding.UTF8.GetString(data.Skip(12).Take(4).ToArray());
                    Serial = BitConverter.ToInt64(data, 16);

                    SquiggleXMax = BitConverter.ToSingle(data, 0x18);
                    SquiggleYMax = BitConverter.ToSingle(data, 0x1C);

                    SquiggleXCenter = BitConverter.ToSingle(data, 0x20);
                    SquiggleYCenter = BitConverter.ToSingle(data, 0x24);

                    SldConsumption = BitConverter.ToSingle(data, 0x28);
                    CurrentSensorRes = BitConverter.ToSingle(data, 0x2C);
                }
                else
                {
                    throw new BotException("Unexpected format version: " + FormatVersion);
                }
            }

            /// <summary>
            /// Concatenates the fields in the same order and at the same offsets that FromBytes
            /// reads. The 8- and 4-character checks count string characters, and ASCII encoding
            /// turns each character into one byte, so Header and Type then occupy exactly 8 and 4
            /// bytes. Version 4 yields 8+4+4+8+6×4 = 48 bytes and version 3 yields 44 bytes; any
            /// other version throws.
            /// </summary>
            public byte[] ToBytes()
            {
                if (Header.Length != 8) { throw new BotException("Header must be of 8 bytes length"); }
                if (Type.Length != 4) { throw new BotException("Type must be of 4 bytes length"); }

                if(FormatVersion == 3)
                {
                    return new byte[0]
                        .Concat(Encoding.ASCII.GetBytes(Header))
                        .Concat(BitConverter.GetBytes(FormatVersion))
                        .Concat(Encoding.ASCII.GetBytes(Type))
                        .Concat(BitConverter.GetBytes(Serial))
                        .Concat(BitConverter.GetBytes(SquiggleXMax))
                        .Concat(BitConverter.GetBytes(SquiggleYMax))

                        .Concat(BitConverter.GetBytes(SquiggleXCenter))
                        .Concat(BitConverter.GetBytes(SquiggleYCenter))

                        .Concat(BitConverter.GetBytes(SldConsumption))

                        .ToArray();
                }
                else if(FormatVersion == 4)
                {
                    return new byte[0]
                        .Concat(Encoding.ASCII.GetBytes(Header))
                        .Concat(BitConverter.GetBytes(FormatVersion))
                        .Concat(Encoding.ASCII.GetBytes(Type))
                        .Concat(BitConverter.GetBytes(Serial))
                        .Concat(BitConverter.GetBytes(SquiggleXMax))
                        .Concat(BitConverter.GetBytes(SquiggleYMax))

                        .Concat(BitConverter.GetBytes(SquiggleXCenter))
                        .Concat(BitConverter.GetBytes(SquiggleYCenter))

                        .Concat(BitConverter.GetBytes(SldConsumption))
                        .Concat(BitConverter.GetBytes(CurrentSensorRes))
                        .ToArray();
                }
                else
                {
                    throw new BotException("Unexpected format version: " + FormatVersion);
                }
            }

            /// <summary>
            /// Prints every field on its own line, including CurrentSensorRes for a version-3
            /// block.
            /// </summary>
            public override string ToString()
            {
                return
                    nameof(Header) + ": " + Header + '\n'
                    + nameof(FormatVersion) + ": " + FormatVersion + '\n'
                    + nameof(Type) + ": " + Type + '\n'
                    + nameof(Serial) + ": " + Serial + '\n'
                    + nameof(SquiggleXMax) + ": " + SquiggleXMax + '\n'
                    + nameof(SquiggleYMax) + ": " + SquiggleYMax + '\n'
                    + nameof(SquiggleXCenter) + ": " + SquiggleXCenter + '\n'
                    + nameof(SquiggleYCenter) + ": " + SquiggleYCenter + '\n'
                    + nameof(SldConsumption) + ": " + SldConsumption + '\n'
                    + nameof(CurrentSensorRes) + ": " + CurrentSensorRes
                    ;
            }
        }

        /// <summary>
        /// Each value is sent as the single payload byte of ReadFreq to select which sampling rate
        /// the board reports.
        /// </summary>
        public enum SamplingFrequencies
        {
            ScriptingInternal = 1,
            ScriptingAveraged = 2,
            RawInternal = 3
        }



        /// <summary>
        /// Interface version that AreApplicationCommandsSupported requires in the first two reply
        /// bytes.
        /// </summary>
        private const int CompatibleMajorVersion = 5;


        /// <summary>
        /// Created in the constructor and used by every command; Connect opens it, Disconnect
        /// closes it and Dispose disposes it.
        /// </summary>
        private readonly CmdDispatcher cmdDisp;
        /// <summary>
        /// Handed to the dispatcher when Connect opens it; this class never invokes it directly.
        /// </summary>
        private readonly Action<Exception> asynchErrorHandler;
        /// <summary>
        /// Slot id that the board returned in WriteScript. The parameterless RunScript sends it, so
        /// it only means something after a WriteScript.
        /// </summary>
        private char scriptId;
        /// <summary>
        /// Deflection of the last record decoded by GetData, sent by SetDeflectionOffset; it stays
        /// 0 until GetData has returned at least one record.
        /// </summary>
        private float latestDefl;

        /// <summary>
        /// Word index passed to the raw data request. GetRawData adds one for each 32-bit word it
        /// receives, and ResetRaw sets it back to 0.
        /// </summary>
        private int latestRawPos;
        private const int BufferSize = 4096;
        /// <summary>
        /// Ring read index and ring length for GetData; both are -1 until UpdateLatestPos parses
        /// them from the board's status text.
        /// </summary>
        private int latestPos = -1;
        private int ringSize = -1;


        /// <summary>
        /// Only stores the handler and builds the dispatcher; no connection is made until Connect.
        /// </summary>
        public AfmController(Action<Exception> asynchErrorHandler)
        {
            this.asynchErrorHandler = asynchErrorHandler;
            cmdDisp = new CmdDispatcher();
        }

        public void Connect()
        {
            this.cmdDisp.Open(this.asynchErrorHandler);
        }

        /// <summary>
        /// Requires exactly 12 reply bytes and compares the first two, read as a host-order Int16,
        /// with CompatibleMajorVersion; the other 10 bytes are ignored. For example, reply bytes 05
        /// 00 … give 5 on a little-endian host and return true.
        /// </summary>
        public bool AreApplicationCommandsSupported()
        {
            var enumerable = SendReceive(PrinterCommand.RequestInterfaceVersion);
            if (enumerable.Count() != 12) { throw new BotException("Unexpected api level format"); }

            var receivedVerion = BitConverter.ToInt16(enumerable.ToArray(), 0);
            bool isCompatible = receivedVerion == CompatibleMajorVersion;
            return isCompatible;
        }

        public void Disconnect()
        {
            this.cmdDisp?.Close();
        }

        /// <summary>
        /// The four Enter methods send the same state command with a one-byte mode: 1 for idle, 2
        /// for scripting, 3 for raw sampling and 4 for scripting debug.
        /// </summary>
        public void EnterScripting()
        {
            var payload = new[] { (byte)2 };

            SendReceive(PrinterCommand.AfmStateControl, payload);
        }

        public void EnterScriptingDebug()
        {
            var payload = new[] { (byte)4 };

            SendReceive(PrinterCommand.AfmStateControl, payload);
        }

        public void EnterIdle()
        {
            var payload = new[] { (byte)1 };

            SendReceive(PrinterCommand.AfmStateControl, payload);
        }

        public void EnterRawSampling()
        {
            var payload = new[] { (byte)3 };

            SendReceive(PrinterCommand.AfmStateControl, payload);
        }

        /// <summary>
        /// Sends the begin command with no payload; the samples are then read through GetRawData.
        /// </summary>
        public void BeginRawSampling()
        {
            SendReceive(PrinterCommand.BeginRawSamplingCmd);
        }

        /// <summary>
        /// Sends the end command with the fixed byte 100 and expects exactly one reply byte. Single
        /// throws on an empty or longer reply, and ToFWBool accepts only 0 or 1.
        /// </summary>
        public bool EndRawSampling()
        {
            var payload = new byte[] { 100 };

            IEnumerable<byte> response = SendReceive(PrinterCommand.EndRawSamplingCmd, payload);
            return ToFWBool(response.Single());
        }

        /// <summary>
        /// Both state queries demand a single reply byte and compare it with one
        /// PrinterAfmStateRequestResponse value, so a board in any third state makes both return
        /// false.
        /// </summary>
        public bool IsInScripting()
        {
            var resp = SendReceive(PrinterCommand.AfmStateRequest);
            if (resp.Count() != 1) { throw new BotException("Unexpected response length: " + resp.Count()); }

            var result = resp.Single();
            return result == (byte)PrinterAfmStateRequestResponse.Scripting;
        }

        public bool IsInIdle()
        {
            var resp = SendReceive(PrinterCommand.AfmStateRequest);
            if (resp.Count() != 1) { throw new BotException("Unexpected response length: " + resp.Count()); }

            var result = resp.Single();
            return result == (byte)PrinterAfmStateRequestResponse.Idle;
        }


        /// <summary>
        /// Writes the script held in memory onto the AFM.
        /// The new ID of the script is stored in the out parameter.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="newId"></param>
        public void WriteScript(string script, out char newId)
        {
            // Asks the board for a free script slot; its single reply byte becomes scriptId, and
            // Single throws if the reply is not exactly one byte long.
            var response = SendReceive(PrinterCommand.FreeScriptSpace);
            scriptId = (char)response.Single();

            // Each character is cut to its low byte, so only characters up to U+00FF pass
            // unchanged. The slot id goes first: the script "ab" in slot 3 is sent as 03 61 62.
            var payload = script.Select(x => (byte)x);
            var command = new byte[] { (byte)scriptId }.Concat(payload);

            SendReceive(PrinterCommand.AddScript, command.ToArray());
            newId = scriptId;
        }

        /// <summary>
        /// Runs the slot saved by the last WriteScript; before any WriteScript, scriptId is '\0'
        /// and slot 0 is sent.
        /// </summary>
        public void RunScript()
        {
            byte[] payload = { (byte)scriptId };
            SendReceive(PrinterCommand.RunScriptCommand, payload);
        }

        /// <summary>
        /// DeleteScript and RunScript(byte) take a slot id directly and leave scriptId untouched.
        /// </summary>
        public void DeleteScript(byte id)
        {
            var payload = new[] { id };
            SendReceive(PrinterCommand.DeleteScript, payload);
        }

        public void RunScript(byte id)
        {
            var payload = new[] { id };
            SendReceive(PrinterCommand.RunScriptCommand, payload);
        }

        /// <summary>
        /// Sends latestDefl as a 4-byte float, so it reflects the last GetData call; without one, 0
        /// is sent.
        /// </summary>
        internal void SetDeflectionOffset()
        {
            var payload = BitConverter.GetBytes(this.latestDefl);
            SendReceive(PrinterCommand.SetDeflectionOffset, payload);
        }

        /// <summary>
        /// Sends the data command with an empty payload and reads the reply as text, one char per
        /// byte. The digits after "latest:" set latestPos and the digits after "size:" set
        /// ringSize; the reply "latest:42 size:1000" gives 42 and 1000. A missing marker leaves its
        /// field unchanged, while a marker followed by no digit makes int.Parse throw
        /// FormatException.
        /// </summary>
        public void UpdateLatestPos()
        {
            var query = SendReceive(PrinterCommand.GetData, new byte[] { });
            string ascii = new string(query.Select(x => (char)x).ToArray());

            int pos = ascii.IndexOf("latest:");
            if (pos >= 0)
            {
                var latestAscii = ascii.Skip(pos + "latest:".Length).TakeWhile(char.IsDigit).ToArray();
                latestPos = int.Parse(new string(latestAscii));
            }

            pos = ascii.IndexOf("size:");
            if (pos >= 0)
            {
                var sizeAscii = ascii.Skip(pos + "size:".Length).TakeWhile(char.IsDigit).ToArray();
                ringSize = int.Parse(new string(sizeAscii));
            }
        }


        /// <summary>
        /// Expects an 8-byte reply holding two host-order Int32 values: adc0 from bytes 0–3 and
        /// adc1 from bytes 4–7.
        /// </summary>
        public void ReadAdcValues(out int adc0, out int adc1)
        {
            var resp = SendReceive(PrinterCommand.ReadADCs).ToArray();
            if (resp.Length != 8)
            {
                throw new BotException("Expected 8 byte response. Received " + resp.Length + " bytes");
            }

            adc0 = BitConverter.ToInt32(resp, 0);
            adc1 = BitConverter.ToInt32(resp, 4);
        }

        public void ResetRaw()
        {
            this.latestRawPos = 0;
        }

        /// <summary>
        /// The payload is the fixed Int16 800 followed by the Int32 latestRawPos, 6 bytes in all.
        /// The reply is split into 4-byte unsigned words, and latestRawPos grows by one per word,
        /// so the next call continues where this one ended. For example, 40 reply bytes give 10
        /// values and advance the position by 10. A reply length that is not a multiple of 4 makes
        /// BitConverter throw on the last partial word, after the earlier words were already
        /// counted.
        /// </summary>
        public List<uint> GetRawData()
        {
            var result = new List<uint>();

            var payload = BitConverter.GetBytes((short)800).Concat(BitConverter.GetBytes(this.latestRawPos)).ToArray();
            var response = SendReceive(PrinterCommand.ReadRawData, payload).ToArray();
            for (int i = 0; i < response.Length; i += 4)
            {
                this.latestRawPos++;
                var z = BitConverter.ToUInt32(response, i);
                result.Add(z);
            }

            return result;
        }

        /// <summary>
        /// The payload is the Int16 255 followed by the Int32 latestPos. Each 16-byte reply record
        /// holds an Int32 state at +0, a float deflection at +4 and a double Z position at +8.
        /// latestPos advances by one per record, and latestDefl keeps the deflection of the last
        /// record.
        /// </summary>
        public List<ScriptData> GetData()
        {
            var result = new List<ScriptData>();

            var payload = BitConverter.GetBytes((short)255).Concat(BitConverter.GetBytes(latestPos)).ToArray();
            var response = SendReceive(PrinterCommand.GetData, payload).ToArray();
            for (int i = 0; i < response.Length; i += 16)
            {
                latestPos++;
                var st = BitConverter.ToInt32(response, i);
                var defl = BitConverter.ToSingle(response, i + 4);
                var z = BitConverter.ToDouble(response, i + 8);

                this.latestDefl = defl;

                result.Add(new ScriptData() { State = st, Deflection = defl, ZPos = z });
            }

            // The ring check runs once after the loop and resets the index to 0. With ringSize
            // 1000 and latestPos 990, 15 records give 1005, so the next request starts at 0. While
            // ringSize is still -1 the test always holds, so every call resets latestPos to 0
            // until UpdateLatestPos has run.
            if (latestPos >= ringSize) { latestPos = 0; }

            return result;
        }

        /// <summary>
        /// GetErrInfo and the two version getters widen each reply byte to one char, so multi-byte
        /// sequences are not decoded.
        /// </summary>
        public string GetErrInfo()
        {
            var response = SendReceive(PrinterCommand.GetErrInfo);
            return new string(response.Select(x => (char)x).ToArray());
        }


        public string GetFwVersion()
        {
            var response = SendReceive(PrinterCommand.GetFwVersion);
            return new string(response.Select(x => (char)x).ToArray());
        }

        public string GetAcsVersion()
        {
            var response = SendReceive(PrinterCommand.GetAcsVersion);
            return new string(response.Select(x => (char)x).ToArray());
        }


        /// <summary>
        /// Every command passes through here: the enum value is cast to a 16-bit command id and the
        /// payload is handed on unchanged. Because of params, a call without a payload sends an
        /// empty array. Errors raised by the dispatcher are not caught here.
        /// </summary>
        private IEnumerable<byte> SendReceive(PrinterCommand id, params byte[] payload)
        {
            var rawId = (short)id;
            return cmdDisp.SendReceive(rawId, payload);
        }

        /// <summary>
        /// The payload is the 4-byte signal id followed by 1 to set; ClearUserSignal sends the same
        /// layout with 0. For example, id 7 on a little-endian host becomes 07 00 00 00 01.
        /// </summary>
        public void SetUserSignal(uint signalId)
        {
            var payload = BitConverter.GetBytes(signalId).Concat(new byte[] { 1 }).ToArray();
            SendReceive(PrinterCommand.SetClearUserSignal, payload);
        }

        public void ClearUserSignal(uint signalId)
        {
            var payload = BitConverter.GetBytes(signalId).Concat(new byte[] { 0 }).ToArray();
            SendReceive(PrinterCommand.SetClearUserSignal, payload);
        }

        /// <summary>
        /// Requests 60 bytes from address 0, sent as two UInt32 values, and formats them as five
        /// labeled lines. The 4 header bytes are shown as decimal numbers; the 8 board-name, 4
        /// version, 12 serial and 32 config bytes go through CharToStr, and 4+8+4+12+32 = 60. A
        /// section is printed only when the reply reaches its end, while offset advances
        /// regardless. A 20-byte reply therefore prints the header, board name and version, but not
        /// the serial or config.
        /// </summary>
        public string ReadEeprom()
        {
            const int StartingAddress = 0;
            const uint ReadAmount = 60;

            var payload = BitConverter.GetBytes((uint)StartingAddress)
                .Concat(BitConverter.GetBytes(ReadAmount))
                .ToArray();

            var result = SendReceive(PrinterCommand.ReadEeprom, payload);

            var sb = new StringBuilder();
            int offset = 0;

            if (result.Count() >= 4) { sb.Append("Header: " + string.Join(",", result.Take(4).ToArray()) + Environment.NewLine); }
            offset += 4;

            if (result.Count() >= offset + 8) { sb.Append("Board Name: " + string.Join(",", result.Skip(offset).Take(8).Select(CharToStr).ToArray()) + Environment.NewLine); }
            offset += 8;

            if (result.Count() >= offset + 4) { sb.Append("Version: " + string.Join(",", result.Skip(offset).Take(4).Select(CharToStr).ToArray()) + Environment.NewLine); }
            offset += 4;

            if (result.Count() >= offset + 12) { sb.Append("Serial Nr: " + string.Join(",", result.Skip(offset).Take(12).Select(CharToStr).ToArray()) + Environment.NewLine); }
            offset += 12;

            if (result.Count() >= offset + 32) { sb.Append("Config: " + string.Join(",", result.Skip(offset).Take(32).Select(CharToStr).ToArray()) + Environment.NewLine); }

            return sb.ToString();

        }

        /// <summary>
        /// Printable bytes 32–125 become the character itself; any other byte becomes uppercase hex
        /// without padding. For example, 65 gives "A", 10 gives "0xA" and 126 gives "0x7E".
        /// </summary>
        string CharToStr(byte b)
        {
            if (32 <= b && b <= 125)
            {
                return "" + (char)b;
            }
            else
            {
                return "0x" + ((int)b).ToString("X");
            }
        }

        /// <summary>
        /// Reverse the bit order of a uint32 number
        /// </summary>
        /// <param name="x">input</param>
        /// <returns>bit-reversed value</returns>
        private uint Reverse32(uint x)
        {
            // Swaps adjacent bits, then bit pairs, then nibbles, and the last line reverses the
            // four bytes. Tracing x = 1 through the four steps gives 2, 8, 0x80 and finally
            // 0x80000000.
            x = ((x & 0x55555555) << 1) | ((x >> 1) & 0x55555555);
            x = ((x & 0x33333333) << 2) | ((x >> 2) & 0x33333333);
            x = ((x & 0x0F0F0F0F) << 4) | ((x >> 4) & 0x0F0F0F0F);
            x = (x << 24) | ((x & 0xFF00) << 8) | ((x >> 8) & 0xFF00) | (x >> 24);
            return x;
        }

        /// <summary>
        /// Bit-by-bit CRC-32 with polynomial 0x04C11DB7, initial value 0xFFFFFFFF and a final
        /// complement. Reverse32 moves each input byte, bit-reversed, into the top 8 bits, so this
        /// most-significant-first loop handles the byte's lowest bit first. The final Reverse32
        /// reflects the result, which together gives the reflected CRC-32 used by zlib. An empty
        /// message returns Reverse32(~0xFFFFFFFF) = 0.
        /// </summary>
        public uint Crc32(byte[] message)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < message.Length; i++)
            {
                uint b = Reverse32(message[i]);
                for (int j = 0; j < 8; j++)
                {
                    // Tests bit 31 of crc XOR the current data bit; when it is set, the shifted
                    // crc is XORed with the polynomial. b is shifted as well so that its next bit
                    // reaches bit 31.
                    if (((crc ^ b) & 0x80000000) == 0x80000000)
                    {
                        crc = (crc << 1) ^ 0x04C11DB7;
                    }
                    else
                    {
                        crc = crc << 1;
                    }

                    b = b << 1;
                }
            }
            return Reverse32(~crc);
        }


        /// <summary>
        /// Streams the content in chunks of up to 512 bytes between FileWriteStart and
        /// FileWriteStop, then sends FileLoad with the ASCII file name. A 1300-byte stream goes out
        /// as 512, 512 and 276 bytes, and an empty stream sends start, stop and load with no line.
        /// Reading starts at the stream's current position, and the stream is not closed here.
        /// </summary>
        public void WriteFile(string fileName, Stream r)
        {
            SendReceive(PrinterCommand.FileWriteStart);

            var buffer = new byte[512];
            int count;
            while ((count = r.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Take(count) trims the last, partly filled chunk so that bytes left over from the
                // previous read are not sent.
                SendReceive(PrinterCommand.FileWriteLine, buffer.Take(count).ToArray());
            }

            SendReceive(PrinterCommand.FileWriteStop);
            SendReceive(PrinterCommand.FileLoad, Encoding.ASCII.GetBytes(fileName));
        }

        /// <summary>
        /// Same command sequence with a single line, so content over 512 bytes is rejected before
        /// anything is sent; an empty array still sends one empty line.
        /// </summary>
        public void WriteFile(string fileName, byte[] content)
        {
            if (content.Length > 512)
            {
                throw new System.ArgumentException();
            }

            SendReceive(PrinterCommand.FileWriteStart);

            SendReceive(PrinterCommand.FileWriteLine, content);

            SendReceive(PrinterCommand.FileWriteStop);
            SendReceive(PrinterCommand.FileLoad, Encoding.ASCII.GetBytes(fileName));
        }






        #region Other Commands
        public void ManualInit(byte deviceId)
        {
            SendReceive(PrinterCommand.ManualInit, new byte[] { deviceId });
        }

        /// <summary>
        /// Formats the reply as lowercase two-digit hex, each value followed by a space, with a
        /// newline after every eighth byte; the bytes 1 to 9 give "01 … 08 \n09 ".
        /// </summary>
        public string GetDebugData(byte p)
        {
            var rawData = SendReceive(PrinterCommand.GetDebugData, new byte[] { p }).ToArray();
            var ascii = new StringBuilder(rawData.Length * 2);
            for (int i = 0; i < rawData.Length; i++)
            {
                ascii.AppendFormat("{0:x2} ", rawData[i]);
                if (i % 8 == 7) { ascii.Append("\n"); }
            }

            return ascii.ToString();
        }

        public void DevicePresenceCheck(byte deviceMask)
        {
            SendReceive(PrinterCommand.CheckDevicePresence, new byte[] { deviceMask });
        }

        public void SetMotorPos(int axis, float target)
        {
            // Values 0 and 1 go through SetMotorPostion with the axis byte in front of the float.
            // Every other value selects the second motor command, which carries only the float, so
            // axis itself is not sent.
            if (axis == 0 || axis == 1)
            {
                SendReceive(PrinterCommand.SetMotorPostion, new byte[] { (byte)axis }.Concat(BitConverter.GetBytes(target)).ToArray());
            }
            else
            {
                SendReceive(PrinterCommand.SetMotor2Postion, BitConverter.GetBytes(target).ToArray());
            }
        }

        /// <summary>
        /// Routes the axis like SetMotorPos: 0 and 1 send the axis byte, and any other value
        /// queries the second motor with no payload. The reply must be exactly one 4-byte float.
        /// </summary>
        public float GetMotorPos(int axis)
        {
            IEnumerable<byte> response;
            if (axis == 0 || axis == 1)
            {
                response = SendReceive(PrinterCommand.GetMotorPostion, new byte[] { (byte)axis });
            }
            else
            {
                response = SendReceive(PrinterCommand.GetMotor2Position);
            }

            if (response.Count() != 4) { throw new BotException("Expected 4 bytes, recevived " + response.Count()); }

            return BitConverter.ToSingle(response.ToArray(), 0);
        }

        /// <summary>
        /// The reply must be 5 bytes: the flag byte at 0 and a host-order Int32 threshold at bytes
        /// 1–4. Unlike the motor position calls, the axis byte is sent for every axis value.
        /// </summary>
        public void GetMotorPosErrorThreshold(int axis, out byte flag, out int threshold)
        {
            var response = SendReceive(PrinterCommand.GetMotorPositionErrorThreshold, new byte[] { (byte)axis });
            if (response.Count() != 5) { throw new BotException("Expected 5 bytes, recevived " + response.Count()); }

            flag = response.ToArray()[0];
            threshold = BitConverter.ToInt32(response.ToArray(), 1);
        }

        /// <summary>
        /// The reply bytes are widened to chars without any text decoding.
        /// </summary>
        public string GetMotorVersion(int axis)
        {
            return new string(SendReceive(PrinterCommand.GetMotorVersion, new byte[] { (byte)axis }).Select(b => (char)b).ToArray());
        }

        public void CalibrateMotor(int axis, int config)
        {
            SendReceive(PrinterCommand.CalibrateMotor, new byte[] { (byte)axis, (byte)config });
        }

        /// <summary>
        /// The payload byte is 0x16 (bits 1, 2 and 4) when both flags are set, 1 when only on is
        /// set, and 0 whenever on is false, so unsafeOn alone has no effect.
        /// </summary>
        public void LaserCtrl(bool on, bool unsafeOn = false)
        {
            byte payload;
            if (on == true && unsafeOn == true)
            {
                payload = 0x00 | (1 << 1) | (1 << 2) | (1 << 4);
            }
            else if (on == true && unsafeOn == false)
            {
                payload = 1;
            }
            else
            {
                payload = 0;
            }

            SendReceive(PrinterCommand.CtrlLaser, new[] { payload });
        }

        /// <summary>
        /// Sends the illumination as a 4-byte float; no range is checked here.
        /// </summary>
        public void LedCtrl(float illumination)
        {
            SendReceive(PrinterCommand.CtrlLed, BitConverter.GetBytes(illumination));
        }

        public void GripperCtrl(bool open)
        {
            // Open sends 0 and close sends 1, the reverse of the true-is-1 mapping that the other
            // flag setters use.
            SendReceive(PrinterCommand.GripperCtrl, new[] { open ? (byte)0 : (byte)1 });
        }

        [Obsolete]
        public void GripperAutoGrip(float fwdForce, float bwdForce)
        {
            // new byte[1] supplies a leading 0 byte, followed by the two forces as floats, 9 bytes
            // in all. GripperAutoRelease uses the same command with the single byte 1, so the
            // first byte tells the two requests apart.
            var payload = new byte[1]
                .Concat(BitConverter.GetBytes(fwdForce))
                .Concat(BitConverter.GetBytes(bwdForce));

            SendReceive(PrinterCommand.GripperAutoGrip, payload.ToArray());
        }

        public void GripperAutoRelease()
        {
            SendReceive(PrinterCommand.GripperAutoGrip, new byte[] { 1 });
        }

        public void LaserAlignerSetCtrlMode(int axisId, bool enablePid)
        {
            SendReceive(PrinterCommand.LaserAlignerSetControlMode, new byte[] { (byte)axisId, enablePid ? (byte)1 : (byte)0 });
        }

        public void MirrorSetCtrlMode(bool enablePid)
        {
            SendReceive(PrinterCommand.MirrorSetControlMode, new byte[] { enablePid ? (byte)1 : (byte)0 });
        }

        /// <summary>
        /// The reply must be 3 bytes: a strict 0/1 presence flag, then an unsigned 16-bit value in
        /// bytes 1–2, returned as Item1 and Item2.
        /// </summary>
        public Tuple<bool, ushort> IsProbePresent()
        {
            var resp = SendReceive(PrinterCommand.IsProbePresent).ToArray();
            if (resp.Length != 3) { throw new BotException("Received answer of len " + resp.Length); }

            var res = ToFWBool(resp[0]);
            var diffAmp = BitConverter.ToUInt16(resp, 1);

            return Tuple.Create(res, diffAmp);
        }


        /// <summary>
        /// The payload is the axis byte and two floats, 9 bytes. Each 12-byte reply record is z,
        /// time, deflection, but the tuple is built as (time, deflection, z), so Item1 is the time
        /// and Item3 is z. A reply length that is not a multiple of 12 makes BitConverter throw on
        /// the last record.
        /// </summary>
        public IEnumerable<Tuple<float, float, float>> LaserSweep(int axisId, float start, float end)
        {
            var payload = new byte[] { (byte)axisId }.Concat(BitConverter.GetBytes(start)).Concat(BitConverter.GetBytes(end)).ToArray();
            var resp = SendReceive(PrinterCommand.LaserSweep, payload).ToArray();

            var datapoints = new List<Tuple<float, float, float>>();
            for (int i = 0; i < resp.Length; i += 12)
            {
                var z = BitConverter.ToSingle(resp, i + 0);
                var tm = BitConverter.ToSingle(resp, i + 4);
                var deflection = BitConverter.ToSingle(resp, i + 8);
                datapoints.Add(new Tuple<float, float, float>(tm, deflection, z));
            }

            return datapoints;
        }


        public IEnumerable<Tuple<float, float, float>> MirrorSweep(byte sweepMode, byte alignMode)
        {
            // Reply records are posY, posZ, deflection, and the tuple reorders them to (posZ,
            // deflection, posY), so Item1 is Z and Item3 is Y.
            var resp = SendReceive(PrinterCommand.MirrorSweep, new byte[] { sweepMode, alignMode }).ToArray();

            var datapoints = new List<Tuple<float, float, float>>();
            for (int i = 0; i < resp.Length; i += 12)
            {
                var posY = BitConverter.ToSingle(resp, i + 0);
                var posZ = BitConverter.ToSingle(resp, i + 4);
                var deflection = BitConverter.ToSingle(resp, i + 8);
                datapoints.Add(new Tuple<float, float, float>(posZ, deflection, posY));
            }

            return datapoints;
        }


        /// <summary>
        /// Reboots the AFM mainboard
        /// </summary>
        public void Reboot()
        {
            SendReceive(PrinterCommand.BoardReset, new byte[] { 0x4A });
        }

        /// <summary>
        /// Gets the serial number from the specified axis
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        /// <returns></returns>
        public string GetAxisSerialNumber(int axisId)
        {
            // Decodes with Encoding.Default, whose code page depends on the runtime (UTF-8 on .NET
            // Core and later), unlike the char widening used by the other string getters.
            var resp = SendReceive(PrinterCommand.CtrlsaGetSerialNumber, new byte[] { (byte)axisId });
            return Encoding.Default.GetString(resp.ToArray());
        }

        /// <summary>
        /// Reads the first four reply bytes as a host-order Int32; a shorter reply makes
        /// BitConverter throw.
        /// </summary>
        public int ReadFreq(SamplingFrequencies f)
        {
            var resp = SendReceive(PrinterCommand.ReadSamplingFrequency, new byte[] { (byte)f }).ToArray();
            return BitConverter.ToInt32(resp, 0);

        }

        /// <summary>
        /// Toggle backlash compensation for all axes
        /// </summary>
        /// <param name="enable">True=on, False=off</param>
        public void BacklashCompensation(bool enable)
        {
            SendReceive(PrinterCommand.SetBacklashCompensation, new byte[] { (byte)(enable ? 1 : 0) });
        }

        /// <summary>
        /// Start a move action on the specified axis to target position at specified speed
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        /// <param name="pos">Axis position target in micrometers</param>
        /// <param name="speed">Axis speed in micrometers per second</param>
        public void BeginMove(int axisId, float pos, float speed)
        {
            // Only NaN is rejected; infinities pass through into the payload.
            if (float.IsNaN(pos) || float.IsNaN(speed)) { throw new ArgumentOutOfRangeException(); }

            // The payload is the axis byte, the position float, the speed float and the mode byte
            // 0, 10 bytes in all.
            byte modeRelByte = 0;
            var payload = new byte[] { (byte)axisId }
                .Concat(BitConverter.GetBytes(pos))
                .Concat(BitConverter.GetBytes(speed))
                .Concat(new byte[] { modeRelByte })
                .ToArray();


            // An out-of-range error from the board propagates unchanged, so callers can tell it
            // apart. Any other BotException is replaced by one whose message carries the original
            // error code, and the original exception is not attached.
            try
            {
                SendReceive(PrinterCommand.CtrlsaBeginMove, payload);
            }
            catch (BotException ex) when (ex.ErrorCode != (int)PrinterError.AxisMoveOutOfRange)
            {
                throw new BotException("A bot exception occurred. Check if you are using navigation with wrong camera view (Error code: " + ex.ErrorCode + ")");
            }

        }

        /// <summary>
        /// Start a XY move action on the mobile stage axes to target position at specified speed
        /// </summary>
        /// <param name="x">Target position X coordinate in micrometers</param>
        /// <param name="y">Target position Y coordinate in micrometers</param>
        /// <param name="speed">Target speed in micrometers per second</param>
        public void BeginMoveXY(double x, double y, double speed)
        {
            // NaN is rejected for all three values; the payload is three doubles, 24 bytes.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(speed)) { throw new ArgumentOutOfRangeException(); }

            var payload = new byte[0]
                .Concat(BitConverter.GetBytes(x))
                .Concat(BitConverter.GetBytes(y))
                .Concat(BitConverter.GetBytes(speed))
                .ToArray();

            SendReceive(PrinterCommand.CtrlsaBeginMoveXY, payload);
        }

        /// <summary>
        /// Set the move status of axis as complete
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        public void SetMoveAsCompleted(int axisId)
        {
            SendReceive(PrinterCommand.CtrlsaSetMoveComplete, new byte[] { (byte)axisId });
        }

        /// <summary>
        /// Starts the initialization process of the axis
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        public void InitAxis(int axisId)
        {
            var payload = new byte[] { (byte)axisId };
            SendReceive(PrinterCommand.CtrlsaInitStage, payload);
        }


        /// <summary>
        /// Gets the initialization status of the axis
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        /// <returns>True if axis is initialized, False if axis is NOT initialized, Null if initialization is in progress</returns>
        public bool? IsAxisInitialized(int axisId, bool fromCache = false)
        {
            var payload = new byte[] { (byte)axisId, (byte)(fromCache ? 1 : 0) };    //aid, rtchck
            var response = SendReceive(PrinterCommand.CtrlsaGetInitStatus, payload);

            // The single reply byte maps 0 to false, 1 to true and 2 to null; any other value
            // throws.
            if (response.Count() != 1) { throw new BotException("Unexpected response size " + response.Count()); }

            if (response.Single() == 0) { return false; }
            else if (response.Single() == 1) { return true; }
            else if (response.Single() == 2) { return null; }
            else { throw new BotException("Unknown response: " + response); }
        }

        /// <summary>
        /// Reads the minimum and maximum position of the axis
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        /// <param name="min">Axis minimum position in micrometers</param>
        /// <param name="max">Axis maximum position in micrometers</param>
        public void ReadAxisRange(int axisId, out float min, out float max)
        {
            var payload = new byte[] { (byte)axisId };
            var resp = SendReceive(PrinterCommand.CtrlsaReadAxisRange, payload).ToArray();

            // Exactly 8 bytes: the minimum float, then the maximum float.
            if (resp.Length != 8) { throw new BotException("Unexpected response size " + resp.Length); }

            min = BitConverter.ToSingle(resp, 0);
            max = BitConverter.ToSingle(resp, 4);
        }

        /// <summary>
        /// Checks if the specified axis is still moving
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        /// <returns></returns>
        public bool IsAxisMoving(int axisId)
        {
            var payload = new byte[] { (byte)axisId };
            var resp = SendReceive(PrinterCommand.CtrlsaIsBusy, payload);

            // ToArray().Single() throws unless exactly one byte came back, and ToFWBool accepts
            // only 0 or 1.
            return ToFWBool(resp.ToArray().Single());



        }

        /// <summary>
        /// Stops the movement of the axis
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        public void StopAxis(int axisId)
        {
            var payload = new byte[] { (byte)axisId };
            SendReceive(PrinterCommand.CtrlsaStop, payload);
        }

        /// <summary>
        /// Enable/disable the mode of the specified axis
        /// </summary>
        /// <param name="axisId">Valid axis in BotAxisMapping</param>
        /// <param name="enable">True to enable, False to disable</param>
        public void SetAxisMode(int axisId, bool enable)
        {
            var payload = new byte[] { (byte)axisId, (byte)(enable ? 1 : 0) };
            SendReceive(PrinterCommand.CtrlsaSetMode, payload);
        }

        /// <summary>
        /// Reads the X;Y;Z position ON OLDEST AXIS
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void ReadPosData(out float x, out float y, out float z)
        {
            // Exactly 12 bytes: x, y and z as floats, in that order.
            var resp = SendReceive(PrinterCommand.CtrlsaReadPosData).ToArray();
            if (resp.Length != 12) { throw new BotException("Unexpected response size: " + resp.Length); }

            x = BitConverter.ToSingle(resp, 0);
            y = BitConverter.ToSingle(resp, 4);
            z = BitConverter.ToSingle(resp, 8);
        }


        /// <summary>
        /// BitConverter writes a char as 2 bytes, so offset and count go out as 16-bit values after
        /// the data-set byte 1, and the payload is always 5 bytes. For ReadHeadEepromReturnConfig
        /// it is 01 00 00 30 00 on a little-endian host.
        /// </summary>
        public byte[] ReadHeadEeprom(char offset, char count)
        {
            byte dataSet = 1;
            var payload = new byte[] { dataSet }.Concat(BitConverter.GetBytes(offset)).Concat(BitConverter.GetBytes(count));
            var resp = SendReceive(PrinterCommand.ReadFlash, payload.ToArray());
            return resp.ToArray();
        }

        /// <summary>
        /// Reads Size bytes from offset 0 and parses them. It returns true whenever it returns at
        /// all, because a short block or an unknown version surfaces as an exception from
        /// FromBytes.
        /// </summary>
        public bool ReadHeadEepromReturnConfig(out HeadCfg cfg)
        {
            var eepromData = this.ReadHeadEeprom((char)0, (char)HeadCfg.Size);
            cfg = new HeadCfg();
            cfg.FromBytes(eepromData);
            return true;
        }

        public string GetStageIOStats()
        {
            var resp = SendReceive(PrinterCommand.ReadIoCounters);
            return new string(resp.Select(b => (char)b).ToArray());
        }

        /// <summary>
        /// Channel 0 is read through the read/write digital command, and the reply must be a single
        /// 0 or 1 byte.
        /// </summary>
        public bool ReadDigitalIn()
        {
            var resp = SendReceive(PrinterCommand.ReadWriteDigitalIo, new byte[] { 0 });
            return ToFWBool(resp.Single());
        }

        public void SetDigitalIn(bool enable)
        {
            // Writes channel 0 with a second byte of 1 or 0, using a different command id than
            // ReadDigitalIn.
            SendReceive(PrinterCommand.WriteDigitalIo, new byte[] { 0, (byte)(enable ? 1 : 0) });
        }

        public float ReadAnalogIn()
        {
            // Channel 0; the reply must be exactly one 4-byte float.
            var resp = SendReceive(PrinterCommand.ReadAnalogIo, new byte[] { 0 });
            if (resp.Count() != 4) { throw new BotException("Unexpected answer size: " + resp.Count()); }
            return BitConverter.ToSingle(resp.ToArray(), 0);
        }

        public void PrintListControl(bool enable)
        {
            SendReceive(PrinterCommand.PrintListControl, new byte[] { (byte)(enable ? 1 : 0) });
        }

        /// <summary>
        /// Packs each point as three 8-byte millimeter values (X, Y, Z), 24 bytes per point, so two
        /// points make a 48-byte payload. Every Count() and ElementAt call enumerates points again,
        /// so a lazy sequence is evaluated many times. The single reply byte is returned as an int,
        /// and Single throws on any other reply length.
        /// </summary>
        public int TryAddToPrintList(IEnumerable<Shared.Units.Pos3D> points)
        {
            var payload = new byte[points.Count() * 8 * 3];
            for (int i = 0; i < points.Count(); i++)
            {
                int offset = i * 8 * 3;
                var point = points.ElementAt(i);
                Array.Copy(BitConverter.GetBytes(point.X.ToMillimeter()), 0, payload, offset, 8);
                Array.Copy(BitConverter.GetBytes(point.Y.ToMillimeter()), 0, payload, offset + 8, 8);
                Array.Copy(BitConverter.GetBytes(point.Z.ToMillimeter()), 0, payload, offset + 8 * 2, 8);
            }

            return SendReceive(PrinterCommand.PrintListAddPoints, payload).Single();
        }

        /// <summary>
        /// Exactly 9 bytes: a strict boolean running flag, then host-order Int32 counts at bytes
        /// 1–4 (added) and 5–8 (processed).
        /// </summary>
        public void GetPrintListProgress(out bool isRunning, out int added, out int processed)
        {
            var resp = SendReceive(PrinterCommand.PrintListGetProgress).ToArray();
            if (resp.Length != 9) { throw new BotException("Unexpected answer size: " + resp.Length); }

            isRunning = ToFWBool(resp[0]);
            added = BitConverter.ToInt32(resp, 1);
            processed = BitConverter.ToInt32(resp, 5);
        }

        /// <summary>
        /// Writes the whole serialized config at offset 0. ToBytes throws before any command is
        /// sent if Header, Type or FormatVersion is invalid.
        /// </summary>
        public void WriteHeadEeprom(HeadCfg cfg)
        {
            WriteHeadEeprom((char)0, cfg.ToBytes());
        }

        /// <summary>
        /// Uses the same 5-byte header as ReadHeadEeprom (data-set 1, 16-bit offset, 16-bit
        /// length), followed by the data; a 48-byte config yields a 53-byte payload.
        /// </summary>
        private void WriteHeadEeprom(char offset, byte[] data)
        {
            var dataSet = 1;
            var payload = new byte[] { (byte)dataSet }
                .Concat(BitConverter.GetBytes(offset))
                .Concat(BitConverter.GetBytes((char)data.Length))
                .Concat(data);

            SendReceive(PrinterCommand.WriteFlash, payload.ToArray());
        }

        /// <summary>
        /// This read and ReadRHSensor both require exactly 8 bytes holding two floats.
        /// </summary>
        public void ReadPwrSensor(out float temperature, out float current)
        {
            var resp = SendReceive(PrinterCommand.ReadPowerSensors).ToArray();
            if (resp.Length != 8) { throw new BotException("Unexpected response size " + resp.Length); }

            temperature = BitConverter.ToSingle(resp, 0);
            current = BitConverter.ToSingle(resp, 4);
        }

        public void ReadRHSensor(out float temperature, out float humidity)
        {
            var resp = SendReceive(PrinterCommand.ReadRHSensors).ToArray();
            if (resp.Length != 8) { throw new BotException("Unexpected response size " + resp.Length); }

            temperature = BitConverter.ToSingle(resp, 0);
            humidity = BitConverter.ToSingle(resp, 4);
        }

        public string ReadCpuClockInfo()
        {
            var response = SendReceive(PrinterCommand.ReadCpuClockInfo).ToArray();
            return new string(response.Select(x => (char)x).ToArray());
        }

        /// <summary>
        /// Three UInt32 values in host byte order, 12 bytes. The addresses are sent exactly as the
        /// caller packed them, with no conversion to network byte order.
        /// </summary>
        public void SetNetworkConfig(UInt32 ip, UInt32 netmask, UInt32 xyzIP)
        {
            var payload = new byte[0]
                .Concat(BitConverter.GetBytes(ip))
                .Concat(BitConverter.GetBytes(netmask))
                .Concat(BitConverter.GetBytes(xyzIP));

            SendReceive(PrinterCommand.SetNetworkConfig, payload.ToArray());
        }

        /// <summary>
        /// Strict decoding used for every boolean reply: only 0 and 1 are accepted, and any other
        /// byte throws.
        /// </summary>
        bool ToFWBool(byte b)
        {
            if (b == 0) { return false; }
            else if (b == 1) { return true; }
            else { throw new BotException("Unknown boolean encoding for " + b); }
        }

        /// <summary>
        /// Rejects NaN, zero and negative values, while positive infinity still passes. The value
        /// is sent as an 8-byte double.
        /// </summary>
        public void AcsSetRetract(double valueMillimeter)
        {
            if (double.IsNaN(valueMillimeter)) { throw new ArgumentOutOfRangeException(); }
            if (valueMillimeter <= 0) { throw new ArgumentOutOfRangeException(); }

            var payload = new byte[0]
                .Concat(BitConverter.GetBytes(valueMillimeter));

            SendReceive(PrinterCommand.CtrlsaRetractSet, payload.ToArray());
        }

        public string AcsGetRetract()
        {
            var response = SendReceive(PrinterCommand.CtrlsaRetractGet, new byte[0]);
            return new string(response.Select(x => (char)x).ToArray());
        }

        /// <summary>
        /// Each threshold setter sends a 4-byte float, and the matching getter reads a float from
        /// the first four reply bytes; a shorter reply makes BitConverter throw.
        /// </summary>
        public void SetThresholdHi(float tresholdHi)
        {
            var payload = BitConverter.GetBytes(tresholdHi);

            SendReceive(PrinterCommand.CtrlThresholdSetHi, payload);
        }

        public float GetThresholdHi()
        {
            var response = SendReceive(PrinterCommand.CtrlThresholdGetHi, new byte[0]).ToArray();
            return BitConverter.ToSingle(response, 0);
        }

        public void SetThresholdLo(float thresholdLo)
        {
            var payload = BitConverter.GetBytes(thresholdLo);

            SendReceive(PrinterCommand.CtrlThresholdSetLo, payload);
        }

        public float GetThresholdLo()
        {
            var response = SendReceive(PrinterCommand.CtrlThresholdGetLo, new byte[0]).ToArray();
            return BitConverter.ToSingle(response, 0);
        }

        public void SetAdvancedThreshold(float advancedThreshold)
        {
            var payload = BitConverter.GetBytes(advancedThreshold);

            SendReceive(PrinterCommand.AdvCtrlThresholdSet, payload);
        }

        public float GetAdvancedThreshold()
        {
            var response = SendReceive(PrinterCommand.AdvCtrlThresholdGet, new byte[0]).ToArray();
            return BitConverter.ToSingle(response, 0);
        }

        public void SetAdvancedMinThreshold(float advancedMinThreshold)
        {
            var payload = BitConverter.GetBytes(advancedMinThreshold);

            SendReceive(PrinterCommand.AdvCtrlMinThresholdSet, payload);
        }

        public float GetAdvancedMinThreshold()
        {
            var response = SendReceive(PrinterCommand.AdvCtrlMinThresholdGet, new byte[0]).ToArray();
            return BitConverter.ToSingle(response, 0);
        }

        public void SetAdvancedMaxThreshold(float advancedMaxThreshold)
        {
            var payload = BitConverter.GetBytes(advancedMaxThreshold);

            SendReceive(PrinterCommand.AdvCtrlMaxThresholdSet, payload);
        }

        public float GetAdvancedMaxThreshold()
        {
            var response = SendReceive(PrinterCommand.AdvCtrlMaxThresholdGet, new byte[0]).ToArray();
            return BitConverter.ToSingle(response, 0);
        }

        /// <summary>
        /// Sent as a 2-byte unsigned value. GetAdvancedTriggerEstimate reads it back as a UInt16
        /// and widens it to float, so 300 round-trips as 300.0.
        /// </summary>
        public void SetAdvancedTriggerEstimate(ushort triggerEstimate)
        {
            var payload = BitConverter.GetBytes(triggerEstimate);

            SendReceive(PrinterCommand.AdvCtrlTrigerEstimationThresholdSet, payload);
        }

        public float GetAdvancedTriggerEstimate()
        {
            var response = SendReceive(PrinterCommand.AdvCtrlTrigerEstimationThresholdGet, new byte[0]).ToArray();
            return BitConverter.ToUInt16(response, 0);
        }

        public void SetDetectionWindowStandard(byte defaultWindow)
        {
            // The byte is widened to a 16-bit value, so 5 is sent as 05 00 on a little-endian
            // host, while GetDetectionWindowStandard returns only the first reply byte. The idle
            // and after-Z-motion windows use the same scheme.
            var payload = BitConverter.GetBytes((short)defaultWindow);

            SendReceive(PrinterCommand.CtrlDetectionWindowSet, payload);
        }

        public byte GetDetectionWindowStandard()
        {
            var response = SendReceive(PrinterCommand.CtrlDetectionWindowGet, new byte[0]).ToArray();
            return response[0];
        }

        public void SetDetectionWindowStandardIdle(byte defaultWindow)
        {
            var payload = BitConverter.GetBytes((short)defaultWindow);

            SendReceive(PrinterCommand.CtrlIdleDetectionWindowSet, payload);
        }

        public byte GetDetectionWindowStandardIdle()
        {
            var response = SendReceive(PrinterCommand.CtrlIdleDetectionWindowGet, new byte[0]).ToArray();
            return response[0];
        }

        public void SetAfterZMotionDetectionWindow(byte waitAfterZMotionWindow)
        {
            var payload = BitConverter.GetBytes((short)waitAfterZMotionWindow);

            SendReceive(PrinterCommand.CtrlWindowAfterZMotionSet, payload);
        }

        public byte GetAfterZMotionDetectionWindow()
        {
            var response = SendReceive(PrinterCommand.CtrlWindowAfterZMotionGet, new byte[0]).ToArray();
            return response[0];
        }


        public AcsBufferState AcsGetStateBuffer5()
        {
            var resp = SendReceive(PrinterCommand.CtrlbAcsGetStateBuffer5).ToArray();
            // The enum cast accepts any byte value, whether or not it names a defined member; an
            // empty reply throws IndexOutOfRangeException.
            return (AcsBufferState)resp[0];
        }

        public void PrintingChamberTemperatureSensorInit()
        {
            SendReceive(PrinterCommand.PtcSensor1Init);
        }

        public byte GetPrintingChamberTemperatureSensorVersion()
        {
            var resp = SendReceive(PrinterCommand.PtcSensor1GetVersion).ToArray();
            return resp[0];
        }

        public float GetPrintingChamberTemperatureSensorRead()
        {
            var resp = SendReceive(PrinterCommand.PtcSensor1ReadTemp).ToArray();
            return BitConverter.ToSingle(resp, 0);
        }

        public void SetBuffer5Mode(Buffer5Mode buffer5Mode)
        {
            SendReceive(PrinterCommand.CtrlbAcsSetBuffer5Mode, new byte[] { (byte)buffer5Mode });
        }

        /// <summary>
        /// The 4-byte float is widened to double on return. Any conversion failure, such as a reply
        /// under four bytes, is replaced by a plain Exception that reports the reply length.
        /// </summary>
        public double AcsGetLastApproachZ()
        {
            var resp = SendReceive(PrinterCommand.CtrlbAcsGetApproachZ).ToArray();
            float zMillimeters = 0f;
            try
            {
                zMillimeters = BitConverter.ToSingle(resp, 0);
            }
            catch
            {
                throw new Exception("Failed to convert: length=" + resp.Length);
            }
            return zMillimeters;
        }

        public void AcsBeginPoPSetup()
        {
            SendReceive(PrinterCommand.CtrlbAcsBeginPopSetup, new byte[] { });
        }

        public void AcsEndPoPSetup()
        {
            SendReceive(PrinterCommand.CtrlbAcsEndPopSetup, new byte[] { });
        }

        public void AcsAddPoPWaypoint(double xPos, double yPos, double zPos)
        {
            // Each waypoint is three doubles, 24 bytes, in x, y, z order.
            SendReceive(PrinterCommand.CtrlbAcsAddPopWaypoint,
                    BitConverter.GetBytes(xPos)
                .Concat(BitConverter.GetBytes(yPos))
                .Concat(BitConverter.GetBytes(zPos))
                .ToArray());
        }

        public void DbgLogReset()
        {
            SendReceive(PrinterCommand.DbgLogReset);
        }

        /// <summary>
        /// Outputs are zeroed first, then filled from two host-order Int32 values at bytes 0 and 4.
        /// A reply under 8 bytes becomes a plain Exception carrying its length.
        /// </summary>
        public void DbgLogGetStats(out int dataSize, out int bufferSize)
        {
            var resp = SendReceive(PrinterCommand.DbgLogGetStats).ToArray();
            dataSize = 0; bufferSize = 0;
            try
            {
                dataSize = BitConverter.ToInt32(resp, 0);
                bufferSize = BitConverter.ToInt32(resp, 4);
            }
            catch
            {
                throw new Exception("Failed to convert: length=" + resp.Length);
            }
        }

        public string DbgLogReadBlock()
        {
            var resp = SendReceive(PrinterCommand.DbgLogReadBlock).ToArray();
            // Decoded as ASCII, so bytes above 127 come out as '?'.
            return Encoding.ASCII.GetString(resp);
        }


        #endregion

        #region IDisposable Support

        /// <summary>
        /// Releases only the dispatcher, and only on the disposing path. The class declares no
        /// finalizer, so the false branch does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.cmdDisp.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Test commands

        public void Test0()
        {
            SendReceive(PrinterCommand.Test0);
        }

        public void Test1()
        {
            SendReceive(PrinterCommand.Test1);
        }


        public void CmdFakeLaserSignalOn()
        {
            SendReceive(PrinterCommand.CmdFakeLaserSignalOn);
        }
        public void CmdFakeLaserSignalOff()
        {
            SendReceive(PrinterCommand.CmdFakeLaserSignalOff);
        }

        #endregion
    }

}
