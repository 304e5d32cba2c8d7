/*
 * Drives a barcode decoder over a serial port with framed packets: a length byte, opcode, source
 * and status, then the payload and a two-byte checksum. The constructor opens the port, queries
 * revision and capabilities, sends one parameter command and puts the device to sleep. Any failure
 * closes the port and disposes the object. Commands are written by Send and their replies are read
 * synchronously by GetAnswer, which checks the opcode, source and checksum. AwaitBarcode instead
 * subscribes to DataReceived and waits for OnDataReady to hand over raw bytes through barcodeData
 * and the barcodeDetected event. Dispose sends StopSession, closes the port and wakes any waiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using log4net;

namespace Telvanex.Drivers
{
    /// <summary>
    /// Raised for protocol-level failures: a NAK, an unexpected or unknown reply opcode, a wrong
    /// source byte or a checksum mismatch. Timeouts and a closed port surface as plain
    /// DriverException instead.
    /// </summary>
    public class DS457ProtocolException : DriverException
    {
        public DS457ProtocolException(string message)
            : base(message, DS457.ExceptionDriverName)
        {
        }
    }

    public class DS457 : IDriver
    {
        internal const string ExceptionDriverName = "DS457 Barcode Reader";
        /// <summary>
        /// The first payload byte of a CmdNak reply is mapped onto these values, and any byte not
        /// listed is reported as Unknown.
        /// </summary>
        private enum NakErrors : byte
        {
            Unknown = 0x00,
            ChecksumFailure = 0x01,
            BadContext = 0x02,
            Denied = 0x06,
            Cancel = 0x0a,
        }

        /// <summary>
        /// GetAnswer rejects any reply whose opcode byte is not a member here, so this list also
        /// defines which replies are accepted.
        /// </summary>
        private enum Opcodes : byte
        {
            FLushMacroPDF = 0x10,
            AbortMacroPDF = 0x11,
            RequestRevision = 0xa3,
            ReplyRevision = 0xa4,
            ImageData = 0xb1,
            VideoData = 0xb4,
            AimOff = 0xc4,
            AimOn = 0xc5,
            ParamSend = 0xc6,
            ParamRequest = 0xc7,
            ParamDefaults = 0xc8,
            CmdAck = 0xd0,
            CmdNak = 0xd1,
            FlushQueue = 0xd2,
            CapabilityRequest = 0xd3,
            CapabilityReply = 0xd4,
            BatchRequest = 0xd5,
            BatchData = 0xd6,
            StartSession = 0xe4,
            StopSession = 0xe5,
            Beep = 0xe6,
            LedOn = 0xe7,
            LedOff = 0xe8,
            ScanEnable = 0xe9,
            ScanDisable = 0xea,
            Sleep = 0xeb,
            DecodeData = 0xf3,
            Event = 0xf6,
            ImagerMode = 0xf7
        }

        /// <summary>
        /// Only AwaitBarcode takes this lock, so concurrent waits run one at a time; the command
        /// methods do not lock it.
        /// </summary>
        private readonly object syncRoot = new object();

        private bool disposed = false;
        private SerialPort port = null;
        private bool openedPort = false;

        private readonly ILog logger;

        private bool isBarcodeScannerDisabled = true;

        /// <summary>
        /// Written by OnDataReady on the serial event thread and read by AwaitBarcode once
        /// barcodeDetected is set; cleared at the start of each wait.
        /// </summary>
        private IEnumerable<byte> barcodeData;
        private ManualResetEventSlim barcodeDetected;

        /// <summary>
        /// An empty port id throws before anything is opened. If Open fails, Dispose runs first,
        /// which also suppresses finalization, and then the original exception is rethrown.
        /// </summary>
        public DS457(string portId)
        {
            if (string.IsNullOrEmpty(portId))
            {
                throw new ArgumentOutOfRangeException("portId");
            }

            this.logger = LogFactory.GetLogger(typeof(DS457));
            try
            {
                Open(portId);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The port uses 1000 ms read and write timeouts, and GetAnswer reads byte by byte, so
        /// every byte of a reply may wait up to a second. The revision and capability queries run
        /// first and confirm the link before Configure and SleepScanner change device state.
        /// </summary>
        private void Open(string portId)
        {
            if (string.IsNullOrEmpty(portId))
            {
                throw new ArgumentException("The port specified is not valid: " + portId);
            }

            this.barcodeDetected = new ManualResetEventSlim();

            this.port = new SerialPort(portId)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000
            };
            this.port.Open();
            this.openedPort = true;

            try
            {
                this.logger.InfoFormat("Connected to reader with version: {0}", GetRevisionString());
                this.logger.InfoFormat("Supported features: {0}", GetCapabilityString());

                Configure();

                SleepScanner();
            }
            catch (Exception)
            {
                // Clearing openedPort stops the constructor's Dispose from sending StopSession to
                // a port that is already closed.
                this.port.Close();
                this.openedPort = false;
                throw;
            }
        }

        ~DS457()
        {
            // With disposing false, Dispose only sets the flag and does not touch the port.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting disposed first makes repeated calls do nothing. StopSession is sent with Send
        /// rather than SendAndAck, so no reply is awaited, and its errors are swallowed so the port
        /// is still closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            if (disposing)
            {
                try
                {
                    if (this.openedPort && this.port != null)
                    {
                        try
                        {
                            // Ensures device is left in a good state
                            Send(Opcodes.StopSession);
                        }
                        catch
                        {
                            // Ignore if stopping decoder fails
                        }

                        try
                        {
                            this.port.Close();
                        }
                        catch
                        {
                            // Ignore if port close fails
                        }
                    }
                }
                finally
                {
                    // Setting the event wakes a thread blocked in AwaitBarcode, which then sees
                    // disposed and returns null.
                    this.barcodeDetected?.Set();
                    this.barcodeDetected?.Dispose();
                    this.port = null;
                    this.barcodeDetected = null;
                }
            }
        }

        /// <summary>
        /// Drains stale input, such as late replies, so that it is not delivered as a barcode by
        /// the next DataReceived event.
        /// </summary>
        private void ClearPreviouslyReadBytes()
        {
            // Clear any data that was previously returned before this call was made
            if (this.port.IsOpen)
            {
                while (this.port.BytesToRead > 0)
                {
                    this.port.ReadByte();
                }
            }
        }

        /// <summary>
        /// Returns the raw bytes of the first DataReceived burst, or null on cancellation or
        /// disposal. Each 9500 ms timeout loops again, draining the buffer and re-subscribing, so
        /// the wait only ends on cancel, data or disposal.
        /// </summary>
        public IEnumerable<byte> AwaitBarcode(ManualResetEvent cancelWait)
        {
            this.logger.Debug("Waiting for barcode...");

            this.barcodeData = null;
            this.barcodeDetected.Reset();

            Func<int> wait = () =>
            {
                // When both handles are signalled, WaitAny returns the lowest index, so
                // cancellation (index 0) wins over a barcode.
                return WaitHandle.WaitAny(new WaitHandle[]
                {
                    cancelWait,
                    this.barcodeDetected.WaitHandle
                }, 9500);
            };

            int returnCode = 0;

            lock (this.syncRoot)
            {
                do
                {
                    SerialDataReceivedEventHandler barcodeScanned = OnDataReady;
                    ClearPreviouslyReadBytes();
                    // A local copy is kept so that the handler is removed from the same port even
                    // if Dispose nulls this.port during the wait.
                    SerialPort waitPort = this.port;
                    waitPort.DataReceived += barcodeScanned;
                    try
                    {
                        returnCode = wait();
                    }
                    finally
                    {
                        waitPort.DataReceived -= barcodeScanned;
                    }

                    // Dispose sets barcodeDetected, which yields return code 1, so disposal must
                    // be checked before the switch to avoid returning data.
                    if (this.disposed)
                    {
                        return null;
                    }

                    switch (returnCode)
                    {
                        case 0: // Abort
                            this.logger.Debug("Waiting for barcode was aborted");
                            return null;
                        case 1: // barcodeDetected.WaitHandle
                            this.logger.Debug("Received barcode");
                            return this.barcodeData;
                    }
                }
                while (returnCode == WaitHandle.WaitTimeout);

                // Reached only when the code is none of 0, 1 or WaitTimeout.
                throw new DriverException("Unknown handle was signaled", DS457.ExceptionDriverName);
            }
        }

        private void Configure()
        {
            // Sends a fixed three-byte parameter payload and requires an ACK, otherwise
            // construction fails.
            SendAndAck(Opcodes.ParamSend, 0xff, 0x8a, 0x0f);
        }

        private void SleepScanner()
        {
            // Sent last in Open and must be acknowledged.
            SendAndAck(Opcodes.Sleep);
        }

        /// <summary>
        /// Runs on the serial port's event thread and captures only the bytes buffered at that
        /// moment. Unlike GetAnswer, it applies no framing or checksum check.
        /// </summary>
        private void OnDataReady(object sender, SerialDataReceivedEventArgs e)
        {
            if (!this.port.IsOpen)
            {
                return;
            }

            List<byte> receivedBytes = new List<byte>();

            while (this.port.BytesToRead > 0)
            {
                receivedBytes.Add((byte)this.port.ReadByte());
            }

            this.logger.Debug("Received interrupt data: " + String.Join(",", receivedBytes));

            this.barcodeData = receivedBytes;
            this.barcodeDetected.Set();
        }

        /// <summary>
        /// Any reply other than CmdAck throws. For CmdNak, a first payload byte of 0x01 reports
        /// ChecksumFailure, while an undefined byte such as 0x05 or an empty payload reports
        /// Unknown.
        /// </summary>
        private void SendAndAck(Opcodes opcode, params byte[] data)
        {
            Send(opcode, data);

            Tuple<Opcodes, IEnumerable<byte>> answer = GetAnswer();
            if (answer.Item1 == Opcodes.CmdNak)
            {
                NakErrors errorCode = NakErrors.Unknown;
                if (answer.Item2.Any() && Enum.IsDefined(typeof(NakErrors), answer.Item2.First()))
                {
                    errorCode = (NakErrors)answer.Item2.First();
                }

                throw new DS457ProtocolException(String.Format(
                @"The decoder did not acknowledge the command sent ({0}) and reported the error: {1}", opcode, errorCode));
            }

            if (answer.Item1 != Opcodes.CmdAck)
            {
                throw new DS457ProtocolException(String.Format(
                    @"The decoder did not acknowledge the command sent ({0})", opcode));
            }
        }

        /// <summary>
        /// Used when the reply carries the same opcode as the request.
        /// </summary>
        private IEnumerable<byte> SendReceive(Opcodes opcode, params byte[] data)
        {
            return SendReceive(opcode, opcode, data);
        }

        /// <summary>
        /// Sends one command and reads one reply synchronously. It returns only the payload,
        /// without header or checksum, and throws if the reply opcode differs from receiveOpcode.
        /// </summary>
        private IEnumerable<byte> SendReceive(Opcodes sendOpcode, Opcodes receiveOpcode, params byte[] data)
        {
            Send(sendOpcode, data);

            Tuple<Opcodes, IEnumerable<byte>> answer = GetAnswer();

            if (answer.Item1 != receiveOpcode)
            {
                throw new DS457ProtocolException(String.Format(
                    @"The answer type ({0}) for the command ({1}) was not expected (Expected was {2})", answer.Item1, sendOpcode, receiveOpcode));
            }

            return answer.Item2;
        }

        public void ScanDisable()
        {
            // Only the flag changes; no command is sent to the device.
            if (!this.isBarcodeScannerDisabled)
            {
                this.isBarcodeScannerDisabled = true;
            }
        }

        public void ScanEnable()
        {
            if (this.isBarcodeScannerDisabled)
            {
                this.isBarcodeScannerDisabled = false;
            }
        }

        /// <summary>
        /// Commands always carry source 4 and status 0. Write timeouts and writes on a closed port
        /// become DriverException, and other exceptions propagate unchanged.
        /// </summary>
        private void Send(Opcodes opcode, params byte[] data)
        {
            byte opcodeValue = (byte)opcode;
            var serialData = BuildMessage(opcodeValue, 4, 0, data);
            this.logger.DebugFormat("Sending command to decoder: {0} {1}", opcode, String.Join(",", serialData));
            try
            {
                this.port.Write(serialData, 0, serialData.Length);
            }
            catch (TimeoutException ex)
            {
                this.logger.Error($"Timeout writing to serial port for opcode {opcode}", ex);
                throw new DriverException($"Write timeout for command {opcode}", DS457.ExceptionDriverName, ex);
            }
            catch (InvalidOperationException ex)
            {
                this.logger.Error($"Serial port not open when writing opcode {opcode}", ex);
                throw new DriverException($"Serial port closed for command {opcode}", DS457.ExceptionDriverName, ex);
            }
        }

        private byte[] BuildMessage(byte opcode, byte source, byte status, byte[] data)
        {
            // The length byte counts the four header bytes plus the data but not the checksum. A
            // payload over 251 bytes wraps in the byte cast.
            var result = new List<byte>() { (byte)(data.Length + 4), opcode, source, status };
            result.AddRange(data);

            var checksum = GetChecksum(result);
            result.AddRange(checksum);
            return result.ToArray();
        }

        /// <summary>
        /// Reads the size, opcode, source and status bytes, then size minus 4 payload bytes (none
        /// if size is below 4), then two checksum bytes. Validation runs in order: known opcode,
        /// then source 0, then checksum.
        /// </summary>
        private Tuple<Opcodes, IEnumerable<byte>> GetAnswer()
        {
            try
            {
                int size = this.port.ReadByte();
                int opcode = this.port.ReadByte();
                int source = this.port.ReadByte();
                int status = this.port.ReadByte();

                var answer = new List<byte>();
                for (int i = 0; i < size - 4; i++)
                {
                    answer.Add((byte)this.port.ReadByte());
                }

                byte[] answerChecksum = new byte[2] { (byte)this.port.ReadByte(), (byte)this.port.ReadByte() };

                // The message text is built only on the failure paths that log it.
                Func<string> getAnswerInfo = () => $"Size:{size} Opcode:{opcode} Source:{source} Status:{status} Answer:{String.Join(" 0x", answer)} Checksum:{String.Join(" 0x", answerChecksum)}";

                if (!Enum.IsDefined(typeof(Opcodes), (byte)opcode))
                {
                    this.logger.WarnFormat("Unknown opcode in answer '{0}'", getAnswerInfo());
                    throw new DS457ProtocolException($"The decoder returned an unknown opcode ({opcode})");
                }

                if (source != 0)
                {
                    this.logger.WarnFormat("Invalid source identifier in answer '{0}'", getAnswerInfo());
                    throw new DS457ProtocolException($"The decoder returned an invalid source identifier ({source})");
                }

                // The header and payload are rebuilt exactly as received so the checksum covers
                // the same bytes BuildMessage would sum.
                var response = new List<byte>() { (byte)size, (byte)opcode, (byte)source, (byte)status };
                response.AddRange(answer);

                var generatedChecksum = GetChecksum(response);
                if (!answerChecksum.SequenceEqual(generatedChecksum))
                {
                    this.logger.WarnFormat("Data corruption detected in answer '{0}' Expected checksum:'{1}'", getAnswerInfo(), String.Join(" 0x", generatedChecksum));
                    throw new DS457ProtocolException("Detected data corruption");
                }

                this.logger.DebugFormat("Received formatted answer from decoder: {0} {1}", (Opcodes)opcode, String.Join(",", answer));

                return new Tuple<Opcodes, IEnumerable<byte>>((Opcodes)opcode, answer);
            }
            catch (TimeoutException ex)
            {
                this.logger.Error("Timeout reading response from barcode scanner", ex);
                throw new DriverException("No response from barcode scanner", DS457.ExceptionDriverName, ex);
            }
            catch (InvalidOperationException ex)
            {
                this.logger.Error("Serial port not open when reading response", ex);
                throw new DriverException("Serial port closed during read", DS457.ExceptionDriverName, ex);
            }
        }

        /// <summary>
        /// Returns the 16-bit two's complement of the byte sum, high byte first. For a bare Sleep
        /// command the bytes 4, 0xeb, 4 and 0 sum to 0xF3, and 0x10000 - 0xF3 = 0xFF0D gives 0xFF,
        /// 0x0D. A sum of 0 yields 0x0000, and the ushort sum wraps silently on overflow.
        /// </summary>
        private byte[] GetChecksum(IEnumerable<byte> data)
        {
            ushort sum = 0;
            foreach (byte word in data)
            {
                sum += word;
            }

            ushort result = (ushort)(0x10000 - sum);
            return new byte[] { (byte)(result >> 8), (byte)(result & 0xff) };
        }

        private string GetRevisionString()
        {
            var data = SendReceive(Opcodes.RequestRevision, Opcodes.ReplyRevision);
            // Each payload byte becomes one char, with no text decoding.
            return String.Join("", data.Select(b => (char)b));
        }

        private string GetCapabilityString()
        {
            byte[] data = SendReceive(Opcodes.CapabilityRequest, Opcodes.CapabilityReply).ToArray();
            // Payloads shorter than four bytes are logged raw rather than parsed.
            if (data.Length < 4)
            {
                return "Capability string: " + String.Join(",", data);
            }

            // BitConverter reads the first two bytes in the machine's byte order; the remaining
            // bytes from offset 4 on are listed as supported commands.
            short baudRates = BitConverter.ToInt16(data, 0);
            byte serialOptions = data[2];
            byte packetOptions = data[3];
            var commands = data.Skip(4);

            return $"Baud Rate Options:{baudRates} Serial Options:{serialOptions} Packet Options:{packetOptions} Commands:{String.Join(",", commands)}";
        }
    }
}
