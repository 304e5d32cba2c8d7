/*
 * Sends framed commands to a USB device and blocks until the matching reply arrives. Open connects
 * the WinUsbDriver and starts a background reader on the thread pool. SendReceive holds a lock so
 * only one command is outstanding at a time, writes the frame through Send, and waits on the
 * CmdInfo that Send stores in pendingMsg. The reader checks each reply's length prefix and command
 * id, then completes pendingMsg with the error code and payload. Read failures and malformed
 * frames are reported through the callback given to Open, which must be called before SendReceive.
 */
using System;
using System.Threading;
using Lanlefen;
using log4net;
using Telvanex.Shared.Exceptions;
using Telvanex.PPI;
using System.Linq;

namespace Telvanex.Drivers
{
    /// <summary>Responsible for sending commands to the BOT, and receiving the reply
    /// </summary>
    class CmdDispatcher : IDisposable
    {
        private object lockCmdDispatcher = new object();
        private object bufferLock = new object();
        /// <summary>
        /// The single outstanding command, replaced by each Send and completed by the reader
        /// thread.
        /// </summary>
        private CmdInfo pendingMsg;

        private WinUsbDriver usbDriver;

        private Action<Exception> asynchError;
        /// <summary>
        /// Read loop flag; it is checked before and after each blocking Read, so clearing it ends
        /// the loop once the current read returns.
        /// </summary>
        private bool doReadData;
        private const int BufferSize = 4096;
        /// <summary>
        /// Shared transmit buffer, guarded by bufferLock and reused for every frame.
        /// </summary>
        private Byte[] txBuffer;

        internal void Open(Action<Exception> asynchError)
        {
            this.asynchError = asynchError;
            txBuffer = new byte[BufferSize];
            usbDriver = new WinUsbDriver();

            usbDriver.ConnectTo(new Guid("6E45736A-2B1B-4078-B772-B3AF2B6FDE1C"), @"VID_1CBE&PID_0003");

            doReadData = true;
            // The reader starts only after the connection is made and doReadData is set, or the
            // loop would exit at once.
            System.Threading.ThreadPool.QueueUserWorkItem((_ => this.ReadThreadMethod()));
        }

        internal void Close()
        {
            if (usbDriver != null)
            {
                // Cleared before disconnecting, so the reader breaks out instead of treating the
                // interrupted read as a reply.
                doReadData = false;
                usbDriver.PrepareDisconnect();
                usbDriver.Disconnect();
                usbDriver = null;
            }
        }
        /// <summary>
        /// Returns the reply payload, or throws BotException if the device reports a nonzero error
        /// code.
        /// </summary>
        internal byte[] SendReceive(short cmdId, byte[] data)
        {
            lock (lockCmdDispatcher)
            {
                Send(cmdId, data);
                // The reference is taken under the outer lock, so no other Send can replace
                // pendingMsg before this wait completes.
                var msg = pendingMsg;
                msg.ResponseReceived.Wait();
                var response = msg.Response;
                var error = msg.Error;
                msg.Dispose();
                
                string errDescription = "";
                // The error name is added to the message only when the code is a defined
                // PrinterError value.
                if (Enum.IsDefined(typeof(PrinterError), error))
                    errDescription= ((PrinterError)error).ToString();
                if (error == (int)PrinterError.SelfDestructEnabled)
                {
                    throw new BotException($"The device failed to boot and must be restarted again (({error},{errDescription}) for {cmdId}).",error);
                }
                if (error != 0)
                {
                    throw new BotException($"Device returned error ({error},{errDescription}) for {cmdId}", error);
                }
                return response;
            }
        }

        private void Send(short cmdId, byte[] data)
        {
            // The size field counts itself, the command id and the data: 10 data bytes give a size
            // of 14. Fields use the machine's byte order.
            var sizeBytes = BitConverter.GetBytes((short)(2 /*MsgId*/ + data.Length + 2/*Size*/));
            var cmdIdBytes = BitConverter.GetBytes(cmdId);

            lock (bufferLock)
            {
                int i = 0;
                txBuffer[i++] = sizeBytes[0];
                txBuffer[i++] = sizeBytes[1];
                txBuffer[i++] = cmdIdBytes[0];
                txBuffer[i++] = cmdIdBytes[1];
                for (int j = 0; j < data.Length; j++)
                {
                    txBuffer[i++] = data[j];
                }
                // The CmdInfo is created before the write so that a fast reply always finds
                // something to complete.
                pendingMsg = new CmdInfo(cmdId);

                try
                {
                    usbDriver.Write(txBuffer, i);
                }
                catch
                {
                    // On write failure no reply will arrive, so the CmdInfo is released and the
                    // exception rethrown.
                    pendingMsg.Dispose();
                    pendingMsg = null;
                    throw;
                }
            }
        }

        private void ReadThreadMethod()
        {
            byte[] recBuffer = new byte[BufferSize];

            while (doReadData)
            {
                int readBytes = 0;
                try
                {
                    usbDriver.Read(ref recBuffer, out readBytes);
                }
                catch (Exception ex)
                {
                    // Completes any waiting command with a nonzero error so SendReceive wakes and
                    // throws instead of blocking.
                    pendingMsg?.SetResponse(51, new byte[] { });
                    asynchError(ex);
                    break;
                }
                if (!doReadData)
                {
                    break;
                }
                if (readBytes < 2)
                {
                    asynchError(new Exception("Msg size smaller than 2 bytes"));
                    continue;
                }
                // The first two bytes must equal the number of bytes read; otherwise the frame is
                // reported and skipped.
                if (BitConverter.ToInt16(recBuffer, 0) != readBytes)
                {
                    var txt = "Msg size does not correspond to data read ( " + BitConverter.ToInt16(recBuffer, 0).ToString() + " vs " + readBytes.ToString() + ")";
                    asynchError(new Exception(txt));
                    continue; //the rest of the data does not make sense
                }
                //we always have at least a msgID and a error field 
                var cmdId = BitConverter.ToInt16(recBuffer, 2);
                var error = BitConverter.ToInt32(recBuffer, 4);
                var currentMsg = pendingMsg;
                if (currentMsg != null)
                {
                    // A reply whose id differs from the pending command is reported and leaves
                    // that command still waiting.
                    if (currentMsg.CmdId != cmdId)
                    {
                        var txt = "Msg id received (" + currentMsg.CmdId.ToString() + ") does not match " + cmdId.ToString();
                        asynchError(new Exception(txt));
                    }
                    else
                    {
                        // Payload follows size, id and the 4-byte error: a 20-byte frame yields 12
                        // bytes starting at offset 8.
                        currentMsg.SetResponse(error, recBuffer.Skip(2 /*size*/+2/*MsgId*/+4/*Error*/).Take(readBytes - (2 + 2 + 4)).ToArray());
                    }
                }
            }
        }

        internal class CmdInfo : IDisposable
        {
            internal CmdInfo(short cmdId)
            {
                CmdId = cmdId;
                ResponseReceived = new ManualResetEventSlim();
            }
            public byte[] Response { get; private set; }
            public int Error;
            public short CmdId;
            public ManualResetEventSlim ResponseReceived;
            /// <summary>
            /// Stores the result before setting the event, so the waiter reads filled fields once
            /// it wakes.
            /// </summary>
            public void SetResponse(int error, byte[] rsp)
            {
                Error = error;
                Response = rsp;
                ResponseReceived.Set();
            }
            public void Dispose()
            {
                ResponseReceived.Dispose();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the current pending command's event is released here.
                pendingMsg?.Dispose();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
