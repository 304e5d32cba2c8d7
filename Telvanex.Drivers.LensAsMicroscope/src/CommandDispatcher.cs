/*
 * Drives a lens over a serial port. Connect opens the port and starts a worker thread, then sends
 * the handshake. Callers of CheckedSendReceive queue a command and block until the worker has
 * written it and a reply has arrived, or until a timeout. Replies arrive on the port's
 * DataReceived thread. There they are split at CR LF and matched first to the command in flight,
 * then to a prefix tree of all known responses. A communication-error reply with no command in
 * flight marks the driver faulted, and every later send then throws until the next Connect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using log4net;

namespace Telvanex.Drivers
{
	internal class CommandDispatcher : IDisposable
	{
		private const int COM_BAUD_RATE = 115200;
		private const bool COM_DTR_ENABLE = true;
		private const int COM_READ_TIMEOUT = 1000;
		private const int DEFAULT_CMD_TIMEOUT_MS = 3000;

		private readonly ILog logger = LogFactory.GetLogger("OptotuneLensDriver.CommandDispatcher");

		/// <summary>
		/// Filled in the constructor from every public static Response field of Responses. It is
		/// only used to name replies that match no command in flight.
		/// </summary>
		private readonly ResponseTree responseTree = new();
		/// <summary>
		/// Replaced on each Connect. The worker keeps a reference to its own queue, so items queued
		/// for an older connection never reach a newer worker.
		/// </summary>
		private ConcurrentQueue<SynchronizationWrapper> commandQueue = new();

		private bool disposed;
		private bool isFaulted;
		private SerialPort? port;

		private int bufferPos;
		/// <summary>
		/// Holds the bytes received since the last CR LF, across several DataReceived events.
		/// OpenPort sizes it to the port's ReadBufferSize.
		/// </summary>
		private byte[]? dataBuffer;

		private byte[]? lastCommandSent;
		/// <summary>
		/// Set by the worker before it writes a command and cleared after that command completes.
		/// ProcessReply reads it on the serial event thread to route replies.
		/// </summary>
		private SynchronizationWrapper? activeCommand;
		/// <summary>
		/// The worker thread creates this event itself. A non-null value means the worker is
		/// running, and Set wakes it to drain the queue or to notice that the port has closed.
		/// </summary>
		private AutoResetEvent? commandSend;

		public Encoding Encoding => Encoding.UTF8;

		/// <summary>
		/// DTR on opening the port; a pseudo-terminal (Linux tests) refuses it.
		/// </summary>
		internal bool DtrEnable { get; set; } = COM_DTR_ENABLE;

		public CommandDispatcher()
		{
			InitFirmwareInterface();
		}

		~CommandDispatcher()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		internal void Connect(string portId)
		{
			if (disposed)
			{
				throw new ObjectDisposedException(nameof(CommandDispatcher));
			}

			if (string.IsNullOrEmpty(portId))
			{
				throw new ArgumentNullException();
			}

			OpenPort(portId);

			try
			{
				commandSend = null;
				commandQueue = new();
				Thread worker = new(ProcessCommands);
				worker.Start();
				// Spins until the worker has published its event. If the port closes first, it
				// throws instead.
				while (commandSend == null && worker.IsAlive)
				{
					Thread.Yield();
					if (!port!.IsOpen)
					{
						throw new DriverException("Connection was closed before lens could be initialized", "Optotune Lens Driver");
					}
				}

				// This runs inside the try, so a failed handshake also closes the port and
				// rethrows.
				Initialize();
			}
			catch
			{
				if (port!.IsOpen)
				{
					port.Close();
				}

				// Wakes the worker so it can see that the port is closed and end its loop.
				commandSend?.Set();

				throw;
			}
		}

		internal void Disconnect()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(nameof(CommandDispatcher));
			}

			DisconnectInternal(true);
		}

		internal ResponsePackage CheckedSendReceive(Command firmwareCommand, int timeoutMs = DEFAULT_CMD_TIMEOUT_MS)
		{
			return CheckResponse(SendReceiveInternal(firmwareCommand, Array.Empty<byte>(), timeoutMs));
		}

		internal ResponsePackage CheckedSendReceive(Command firmwareCommand, byte[] payload, int timeoutMs = DEFAULT_CMD_TIMEOUT_MS)
		{
			return CheckResponse(SendReceiveInternal(firmwareCommand, payload, timeoutMs));
		}

		#region private methods

		private void Initialize()
		{
			// Only Connect clears the fault flag. ProcessReply sets it when an error reply arrives
			// without a command in flight.
			isFaulted = false;
			CheckedSendReceive(Commands.Handshake, 10000);
		}

		private ResponsePackage CheckResponse(ResponsePackage response)
		{
			if (response == null)
			{
				throw new DriverException("No response received for command", "Optotune Lens Driver");
			}

			if (response.State != ResponseStates.Ok)
			{
				throw new DriverException($"Response contains an error: '{response.State}'", "Optotune Lens Driver");
			}

			return response;
		}

		/// <summary>
		/// Throws ArgumentException unless the payload length equals PayloadSize; for example,
		/// SetCurrent needs exactly 2 bytes. Disposing the wrapper on return sets its event. This
		/// releases the worker, which may still be waiting without a timeout after the caller gave
		/// up.
		/// </summary>
		private ResponsePackage SendReceiveInternal(Command firmwareCommand, byte[] payload, int timeoutMs = DEFAULT_CMD_TIMEOUT_MS)
		{
			if (payload.Length != firmwareCommand.PayloadSize)
			{
				throw new ArgumentException($"size of payload (expected: {firmwareCommand.PayloadSize}, actual: {payload.Length}) is not valid for command '{firmwareCommand.Description}'");
			}

			CheckConnection();

			using SynchronizationWrapper sw = new(firmwareCommand, payload);
			commandQueue.Enqueue(sw);
			commandSend!.Set();

			if (!sw.WaitForResponse(timeoutMs))
			{
				throw new DriverException($"No answer received for command '{sw.CommandDescription}' within {timeoutMs}ms", "Optotune Lens Driver");
			}

			if (sw.CommunicationError != null)
			{
				throw new DriverException($"Error while sending the command '{sw.CommandDescription}'", "Optotune Lens Driver", sw.CommunicationError);
			}

			// For commands without an expected Response, this is ResponsePackage.None.
			return sw.Response;
		}

		private void CheckConnection()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(nameof(CommandDispatcher));
			}

			if (!port!.IsOpen)
			{
				throw new DriverException("Lens is not connected", "Optotune Lens Driver");
			}

			if (commandSend == null)
			{
				throw new DriverException("Send queue is not running", "Optotune Lens Driver");
			}

			if (isFaulted)
			{
				throw new DriverException("Driver faulted due to communication error", "Optotune Lens Driver");
			}
		}

		/// <summary>
		/// Closing the port ends the worker's while loop, and the Set lets the worker leave WaitOne
		/// so it can notice this.
		/// </summary>
		private void DisconnectInternal(bool discardBuffers)
		{
			if (port == null)
			{
				return;
			}

			try
			{
				if (discardBuffers && port.IsOpen)
				{
					port.DiscardInBuffer();
					port.DiscardOutBuffer();
				}
			}
			finally
			{
				port.Close();
				commandSend?.Set();
			}
		}

		private void ProcessCommands()
		{
			// Copies the fields into locals so that a later Connect replacing port, queue or event
			// does not change the state this worker uses.
			SerialPort port = this.port!;
			ConcurrentQueue<SynchronizationWrapper> commandQueue = this.commandQueue;
			AutoResetEvent commandSend = this.commandSend = new AutoResetEvent(false);
			using (commandSend)
			{
				while (port.IsOpen)
				{
					// The event is auto-reset. One Set may cover several enqueued commands,
					// because the inner loop drains the whole queue.
					commandSend.WaitOne();

					while (commandQueue.TryDequeue(out SynchronizationWrapper? command))
					{
						// This is true only between a successful Encode and the end of Write, so
						// only write failures are logged. Encode failures still fail the command.
						bool isWriteDataCommand = false;
						byte[]? rawCommand = null;

						try
						{
							rawCommand = command.Encode();
							activeCommand = command;
							isWriteDataCommand = true;

							port.Write(rawCommand, 0, rawCommand.Length);
							isWriteDataCommand = false;
							lastCommandSent = rawCommand;
						}
						catch (Exception ex)
						{
							if (isWriteDataCommand)
							{
								logger.Error("Could not write command " + string.Join(" ", rawCommand!) +
									" to serial port", ex);
							}

							command.SetCommunicationError(ex);
						}

						// Commands without an expected reply complete with None after a 20 ms
						// pause. If the write already failed, the event is set and SetResponse
						// does nothing.
						if (command.ExpectedResponse == null)
						{
							Thread.Sleep(20);
							command.SetResponse(ResponsePackage.None);
						}
						else
						{
							// Waits without a limit. ProcessReply releases it with a reply or an
							// error, and disposal by the waiting caller or by Dispose releases it
							// too.
							command.WaitForResponse(-1);
						}

						// Clears the field only if it still refers to this command.
						Interlocked.CompareExchange(ref activeCommand, null, command);
					}
				}
			}

			// Clears the shared field only if it still holds this worker's event. Otherwise a
			// newer worker's event would be wiped.
			Interlocked.CompareExchange(ref this.commandSend, null, commandSend);
		}

		private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if (!port!.IsOpen)
			{
				return;
			}

			try
			{
				// Seeded from the buffer, so a CR that ends one event and an LF that starts the
				// next still close a frame.
				bool previousWasCarriageReturn = bufferPos > 0 && dataBuffer![bufferPos - 1] == 0x0d;
				while (port.BytesToRead > 0)
				{
					byte c = (byte)port.ReadByte();
					dataBuffer![bufferPos++] = c;

					if (c == 0x0d)
					{
						previousWasCarriageReturn = true;
					}
					else
					{
						// A frame ends at CR LF, and the package excludes those two bytes.
						// Example: bytes 'O','K',0x0D,0x0A give bufferPos 4 and a 2-byte package.
						if (previousWasCarriageReturn && c == 0x0a)
						{
							byte[] receivedPackage = new byte[bufferPos - 2];
							Array.Copy(dataBuffer!, receivedPackage, bufferPos - 2);
							ProcessReply(receivedPackage);

							bufferPos = 0;
						}
						else if (bufferPos >= dataBuffer!.Length)
						{
							logger.Warn("Receive buffer is full. Discarding buffer");
							bufferPos = 0;
						}

						previousWasCarriageReturn = false;
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Error while reading from serial port", ex);
			}
		}

		/// <summary>
		/// Tries three things in order. First, an error reply fails the command in flight, or if
		/// none is active, marks the driver faulted. Next, the reply is decoded with the active
		/// command's expected Response, which completes it. Otherwise the prefix tree only names
		/// the reply for the log.
		/// </summary>
		private void ProcessReply(byte[] data)
		{
			var command = activeCommand;
			ResponsePackage? replyPackage;
			if (Responses.CommunicationError.TryDecode(data, out replyPackage))
			{
				if (command != null)
				{
					// The first payload byte is shown as a CommandErrors value.
					DriverException ex = new($"Received command error with state = '{(CommandErrors)replyPackage!.GetPayload()[0]}'", "Optotune Lens Driver");
					command.SetCommunicationError(ex);
					return;
				}
				else if (replyPackage?.State == ResponseStates.Ok)
				{
					logger.Error($"Received command error '{(CommandErrors)replyPackage.GetPayload()[0]}'. Last command was '{(lastCommandSent != null ? string.Join(" ", lastCommandSent) : "NA")}'");
				}
				else
				{
					logger.Error($"Received command error with state = '{replyPackage?.State}' (raw response: {string.Join(" ", data)}). Last command was '{(lastCommandSent != null ? string.Join(" ", lastCommandSent) : "N/A")}'");
				}

				isFaulted = true;
			}

			var expectedResponse = command?.ExpectedResponse;
			if (expectedResponse != null && expectedResponse.TryDecode(data, out replyPackage))
			{
				command!.SetResponse(replyPackage!);
				return;
			}

			replyPackage = responseTree.FindResponse(data);
			if (replyPackage == null)
			{
				// The CRC check only changes the log text. The length guard keeps CheckCrc from
				// being given fewer than two bytes.
				var isComplete = data.Length >= 2 && CRC.IBM16.CheckCrc(data, out _);
				logger.Error($"Unknown firmware response: " + string.Join(" ", data) + $". CRC {(isComplete ? "is ok" : "failed")}");
				return;
			}

			logger.Warn($"Unexpected response '{replyPackage?.Response!.Description}' (raw response: {string.Join(" ", data)}). Last command was '{(lastCommandSent != null ? string.Join(" ", lastCommandSent) : "NA")}'");
		}

		private void OpenPort(string portId)
		{
			port = new SerialPort(portId, COM_BAUD_RATE);
			port.DtrEnable = DtrEnable;
			port.ReadTimeout = COM_READ_TIMEOUT;
			port.Open();

			dataBuffer = new byte[port.ReadBufferSize];
			bufferPos = 0;

			// The handler is attached after dataBuffer exists, so it always has a buffer to fill.
			port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
		}

		private void InitFirmwareInterface()
		{
			// Register throws on a duplicate response id, so a duplicate makes this constructor
			// throw.
			foreach (var field in typeof(Responses).GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => f.FieldType == typeof(Response)))
			{
				var response = (Response)field.GetValue(null)!;
				responseTree.Register(response.GetResponseId(), response);
			}
		}

		/// <summary>
		/// When called from the finalizer, disposing is false, so the tree is kept and the port
		/// buffers are not discarded before closing. IOException from closing is ignored, and the
		/// event is still set to release the worker.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					responseTree.Clear();
				}

				try
				{
					if (port != null && port.IsOpen)
					{
						DisconnectInternal(disposing);
					}
				}
				catch (System.IO.IOException)
				{
				}
				finally
				{
					commandSend?.Set();
				}

				activeCommand?.Dispose();
				commandSend?.Dispose();

				disposed = true;
			}
		}

		#endregion private methods

		/// <summary>
		/// A one-shot completion. Whichever of SetResponse or SetCommunicationError comes first
		/// wins, and later calls return false. The event stays set, so every later wait returns
		/// true at once.
		/// </summary>
		private class SynchronizationWrapper : IDisposable
		{
			private readonly byte[] payload;
			private readonly Command command;

			private readonly ManualResetEventSlim responseEvent;

			public Exception? CommunicationError { get; private set; }
			public ResponsePackage Response { get; private set; } = null!;
			public Response? ExpectedResponse => command.Response;
			internal string CommandDescription => command.Description;

			public SynchronizationWrapper(Command command, byte[] payload)
			{
				this.command = command;
				this.payload = payload;
				responseEvent = new ManualResetEventSlim(false);
			}

			public void Dispose()
			{
				responseEvent.Set();
				responseEvent.Dispose();
				GC.SuppressFinalize(this);
			}

			public byte[] Encode()
			{
				return command.Encode(payload);
			}

			public bool WaitForResponse(int timeoutMs)
			{
				if (responseEvent.IsSet)
				{
					return true;
				}

				try
				{
					return responseEvent.Wait(timeoutMs);
				}
				catch (ObjectDisposedException)
				{
					return true;
				}
			}

			public bool SetResponse(ResponsePackage response)
			{
				if (responseEvent.IsSet)
				{
					return false;
				}

				Response = response;
				responseEvent.Set();

				return true;
			}

			internal bool SetCommunicationError(Exception ex)
			{
				if (responseEvent.IsSet)
				{
					return false;
				}

				CommunicationError = ex;
				responseEvent.Set();
				return true;
			}
		}

		/// <summary>
		/// A prefix tree keyed by the bytes of each response id, with each node's children searched
		/// linearly. For example, ids "AB" and "AC" share the node for 'A'.
		/// </summary>
		private class ResponseTree
		{
			private Node root = null!;

			public ResponseTree()
			{
				Clear();
			}

			public void Register(byte[] responseId, Response response)
			{
				Node current = root;
				for (int i = 0; i < responseId.Length; i++)
				{
					var key = responseId[i];

					Node child = null!;
					for (int j = 0; j < current.Children.Count; j++)
					{
						if (current.Children[j].Key == key)
						{
							child = current.Children[j];
							break;
						}
					}

					if (child == null)
					{
						child = new Node((char)key);
						current.Children.Add(child);
					}

					current = child;
				}

				if (current.Response != null)
				{
					throw new Exception("Duplicate response ID: " + Encoding.UTF8.GetString(responseId));
				}

				current.Response = response;
			}

			/// <summary>
			/// Walks data as far as it matches and decodes with the Response on the deepest matched
			/// node. Example: with "A" and "AB" registered, "ACx" stops at the 'A' node and uses
			/// its Response. With only "AB" registered, "Ax" stops at a node with no Response and
			/// gives null.
			/// </summary>
			public ResponsePackage? FindResponse(byte[] data)
			{
				Node current = root;
				for (int i = 0; i < data.Length; i++)
				{
					var key = data[i];

					Node child = null!;
					for (int j = 0; j < current.Children.Count; j++)
					{
						if (current.Children[j].Key == key)
						{
							child = current.Children[j];
							break;
						}
					}

					if (child == null)
					{
						break;
					}

					current = child;
				}

				if (current == null)
				{
					return null;
				}

				return current.Response?.Decode(data);
			}

			public void Clear()
			{
				// A new empty root drops every registered response.
				root = new Node('\0');
			}

			[System.Diagnostics.DebuggerDisplay("{Key} ({Children.Count})")]
			private class Node
			{
				public readonly char Key;
				public Response? Response;
				public readonly List<Node> Children = new List<Node>();

				public Node(char key)
				{
					Key = key;
				}
			}
		}
	}
}
