/*
 * Runs a request/response exchange with a USB device through WinUsbDriver: outgoing commands are
 * framed as a length byte, a command id byte and a payload, and a background reader thread parses
 * the incoming byte stream back into messages. A caller registers a SynchronizationWrapper under
 * its command id in pendingCommands, writes the frame, then blocks on the wrapper's wait handle
 * until the reader matches a reply by command id and sets its response. Messages that no pending
 * command claims are offered to every pending wrapper and raised through MessageReceived. Open
 * must come before any send, and Close disconnects before joining the reader thread.
 */
using Lanlefen;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Telvanex.Drivers.ZalneVik
{
    internal class Protocol : IDisposable
    {
        /// <summary>
        /// Two header bytes per frame: the total length byte and the command id byte.
        /// </summary>
        private const int HEADER_SIZE = 2;
        /// <summary>
        /// Starts true; Open and Disconnect change it under protocolLock, and the reader thread
        /// checks it before each read.
        /// </summary>
        private bool isClosed;
        private readonly object protocolLock = new object();
        private Thread readerThread;
        private readonly ILog logger;
        /// <summary>
        /// Keyed by command id, so only one command per id can be outstanding at a time.
        /// </summary>
        private readonly IDictionary<byte, SynchronizationWrapper> pendingCommands;
        private readonly WinUsbDriver usbDriver;
        /// <summary>
        /// Raised on the reader thread for each parsed message that no pending command claims.
        /// </summary>
        internal EventHandler<PressureControllerFwMessage> MessageReceived;
        /// <summary>
        /// Its token is handed to the reader thread; DisposeReaderThread replaces it after
        /// cancelling so that the next Open starts with an uncancelled token.
        /// </summary>
        private CancellationTokenSource cts;
        internal Protocol()
        {
            isClosed = true;
            usbDriver = new WinUsbDriver();
            pendingCommands = new Dictionary<byte, SynchronizationWrapper>();
            logger = LogFactory.GetLogger(typeof(Protocol));
            cts = new CancellationTokenSource();
        }
        internal void Open()
        {
            lock (protocolLock)
            {
                // Both must be clear, so a reader thread left from an earlier session that Close
                // has not yet joined also blocks reopening.
                if (!isClosed || readerThread != null)
                {
                    logger.WarnFormat("Open declined: isClosed:{0}, readerThread: {1}", isClosed, readerThread);
                    throw new DriverException("The protocol has already been opened", ZalneVikDriver.EXCEPTION_DRIVER_NAME);
                }
                // Drops wrappers left from an earlier session so stale entries cannot trip the
                // duplicate-id check in Send.
                foreach (KeyValuePair<byte, SynchronizationWrapper> pair in pendingCommands)
                {
                    pair.Value.Dispose();
                }
                pendingCommands.Clear();
                Guid pressureControllerGuid = new Guid("58D07210-27C1-11DD-BD0B-0800200C9A66");
                usbDriver.ConnectTo(pressureControllerGuid, "Vid_04d8&Pid_0053");
                // Cleared before the thread starts, because DoRead exits at once if it sees
                // isClosed set.
                isClosed = false;
                readerThread = new Thread(DoRead);
                readerThread.Start(cts.Token);
                logger.Info("Openend protocol");
            }
        }

        internal void Close()
        {
            try
            {
                // Disconnect sets isClosed so the reader's next loop check ends it; the finally
                // joins the thread even if disconnecting throws.
                Disconnect();
            }
            finally
            {
                DisposeReaderThread();
            }
        }

        /// <summary>
        /// Blocks until the reader delivers a message with the same command id or timeoutMs
        /// elapses, then returns that message's payload; disposing the wrapper afterwards releases
        /// its wait handle.
        /// </summary>
        internal byte[] SendReceive(byte commandId, byte[] payload, int timeoutMs)
        {
            if (isClosed)
                throw new DriverException("The pressure protocol is not open", ZalneVikDriver.EXCEPTION_DRIVER_NAME);
            using (SynchronizationWrapper command = new SynchronizationWrapper(commandId, payload))
            {
                Send(command);
                AwaitResponse(command, timeoutMs);
                return command.Response;
            }
        }

        /// <summary>
        /// Works like SendReceive, but the wrapper type can also collect unmatched messages that
        /// arrive while it is pending, and these are returned through log.
        /// </summary>
        internal byte[] SendLogReceive(byte commandId, byte[] payload, out IEnumerable<PressureControllerFwMessage> log, int timeoutMs)
        {
            if (isClosed)
                throw new DriverException("The pressure protocol is not open", ZalneVikDriver.EXCEPTION_DRIVER_NAME);
            using (LoggingSynchronizationWrapper command = new LoggingSynchronizationWrapper(commandId, payload))
            {
                Send(command);
                AwaitResponse(command, timeoutMs);
                log = command.MessageLog;
                return command.Response;
            }
        }

        /// <summary>
        /// Registers and writes like the other sends, then removes the entry at once because no
        /// reply is awaited.
        /// </summary>
        internal void SendOnly(byte commandId, byte[] payload)
        {
            if (isClosed)
                throw new DriverException("The pressure protocol is not open", ZalneVikDriver.EXCEPTION_DRIVER_NAME);
            using (SynchronizationWrapper command = new SynchronizationWrapper(commandId, payload))
            {
                Send(command);
                lock (pendingCommands)
                {
                    pendingCommands.Remove(command.CommandId);
                }
            }
        }

        internal void SendOnlySuspendRead(byte commandId, byte[] payload)
        {
            // Takes the same driver step that Disconnect takes before disconnecting, then sends
            // without waiting for a reply.
            usbDriver.PrepareDisconnect();
            SendOnly(commandId, payload);
        }

        private void Send(SynchronizationWrapper command)
        {
            // Registering before the write means a reply that arrives immediately already finds
            // its wrapper.
            lock (pendingCommands)
            {
                if (pendingCommands.ContainsKey(command.CommandId))
                    throw new DriverException("A command of type " + command.CommandId + " is already pending", ZalneVikDriver.EXCEPTION_DRIVER_NAME);
                pendingCommands[command.CommandId] = command;
            }
            byte[] data = new byte[HEADER_SIZE + command.Payload.Length];
            // The length byte counts the header too: command 5 with payload {0xAA, 0xBB} becomes
            // {4, 5, 0xAA, 0xBB}, so one frame carries at most 253 payload bytes.
            data[0] = (byte)data.Length;
            data[1] = command.CommandId;
            Array.Copy(command.Payload, 0, data, HEADER_SIZE, command.Payload.Length);
            try
            {
                usbDriver.Write(data, data.Length);
            }
            catch
            {
                // A failed write leaves nothing pending, so the same id can be sent again.
                lock (pendingCommands)
                {
                    pendingCommands.Remove(command.CommandId);
                }
                throw;
            }

        }

        private void AwaitResponse(SynchronizationWrapper command, int timeout)
        {
            // The entry is removed whether or not the wait succeeded, which frees the command id;
            // a missing entry means Disconnect has already cleared it.
            bool success = command.WaitHandle.Wait(timeout);
            lock (pendingCommands)
            {
                if (!pendingCommands.Remove(command.CommandId))
                {
                    logger.Warn("Command with id " + command.CommandId + " has already been removed");
                }
            }
            if (!success)
            {
                throw new DriverException("No answer received for command " + command.CommandId + " within ms: " + timeout, ZalneVikDriver.EXCEPTION_DRIVER_NAME);
            }
        }

        private void DoRead(object obj)
        {
            try
            {
                CancellationToken token = (CancellationToken)obj;
                // Parser state, length, command id and payload live outside the read loop, so a
                // frame split across two reads continues where it stopped.
                byte[] data = new byte[1024];
                int count = 0;
                byte commandId = 0;
                int length = 0;
                List<byte> payload = new List<byte>();
                ParsingState parserState = ParsingState.ExpectingLength;
                do
                {
                    lock (protocolLock)
                    {
                        // Checked before every read so that, once Disconnect has run, the loop
                        // stops after the current read.
                        if (isClosed)
                            break;

                    }
                    // count receives the number of bytes read, and a zero count ends the loop.
                    usbDriver.Read(ref data, out count);

                    for (int i = 0; i < count; ++i)
                    {
                        if (token.IsCancellationRequested)
                            break;
                        // parse package
                        switch (parserState)
                        {
                            case ParsingState.ExpectingLength:
                                length = data[i];
                                parserState = ParsingState.ExpectingCommandId;
                                break;
                            case ParsingState.ExpectingCommandId:
                                commandId = data[i];
                                parserState = ParsingState.ExpectingData;
                                break;
                            case ParsingState.ExpectingData:
                                payload.Add(data[i]);
                                break;
                        }
                        if (parserState == ParsingState.ExpectingData)
                        {
                            // This check runs after every byte, including the command id byte, so
                            // a length-2 frame completes with an empty payload right after its id;
                            // a length-4 frame completes on its second data byte (4 - 2 == 2).
                            if (length - HEADER_SIZE == payload.Count)
                            {
                                // we found a message!
                                PressureControllerFwMessage message = new PressureControllerFwMessage(commandId, payload.ToArray());
                                bool found;
                                SynchronizationWrapper command;
                                lock (pendingCommands)
                                {
                                    // Only the lookup is locked; SetResponse runs outside the
                                    // lock.
                                    found = pendingCommands.TryGetValue(commandId, out command);
                                }
                                if (found)
                                {
                                    // someone awaits an answer, fill it
                                    command.SetResponse(message.Payload);
                                }
                                else
                                {
                                    // inform log listeners
                                    lock (pendingCommands)
                                    {
                                        // Every pending wrapper sees the message; the base
                                        // AddMessage ignores it.
                                        foreach (SynchronizationWrapper pendingCommand in pendingCommands.Values)
                                        {
                                            pendingCommand.AddMessage(message);
                                        }
                                    }
                                    MessageReceived?.Invoke(this, message);
                                }
                                // Resets so the next byte is read as a new frame's length.
                                payload.Clear();
                                parserState = ParsingState.ExpectingLength;
                            }
                        }
                    }


                } while (!token.IsCancellationRequested && count > 0);
            }
            catch (Exception ex)
            {
                // Any exception ends the reader and is only logged here.
                logger.Warn("Ending reader thread", ex);
            }
            finally
            {
                try
                {
                    // Closes the connection whenever the reader stops; if Close has already
                    // disconnected, isClosed makes this return at once.
                    Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Warn("Error while disconnecting after reader thread ended", ex);
                }
            }
        }

        private void Disconnect()
        {
            // Lock order here is protocolLock, then pendingCommands; the reader never holds both
            // at once.
            lock (protocolLock)
            {
                if (isClosed)
                    return;
                lock (pendingCommands)
                {
                    // Disposing the wrappers releases their wait handles; clearing the entries
                    // makes later AwaitResponse calls log that their entry was already removed.
                    foreach (KeyValuePair<byte, SynchronizationWrapper> pair in pendingCommands)
                    {
                        pair.Value.Dispose();
                    }
                    pendingCommands.Clear();
                }
                isClosed = true;
                usbDriver.PrepareDisconnect();
                try
                {
                    usbDriver.Disconnect();
                }
                catch (Win32Exception ex)
                {
                    logger.WarnFormat("Error during disconnect: {0}, {1} ", ex.ErrorCode, ex.ToString());
                    // This one error code is logged and tolerated; any other Win32 error
                    // propagates, with isClosed already set.
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        throw;
                    }
                }
                logger.Info("Closed protocol");
            }
        }

        private void DisposeReaderThread()
        {
            if (readerThread != null)
            {
                // Waits up to 5 seconds; only if the thread is still running is the token
                // cancelled, which the loop notices between bytes or after the current Read
                // returns.
                if (!readerThread.Join(5000))
                {
                    logger.Warn("Could not shutdown reader thread after 5secs");
                    // thread didn't end, try to cancel
                    cts.Cancel();
                    cts.Dispose();
                    cts = new CancellationTokenSource();
                }
                // Cleared even when the join timed out, so that Open can start a new reader.
                readerThread = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only cancels and releases the token source; the USB connection is closed by
                // Close, not here.
                cts.Cancel();
                cts.Dispose();
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private enum ParsingState
        {
            ExpectingLength = 0,
            ExpectingCommandId = 1,
            ExpectingData = 2,
        }
    }
}
