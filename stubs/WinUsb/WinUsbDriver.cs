// Stand-in for the WinUSB transport "WinUsbDriver" (SetupDi lookup by interface GUID + winusb.dll pipes).
// No USB is touched: a stand-in board attached under the device interface GUID answers each written
// frame. The controller board (AfmBoard) and the ZalneVik pressure controller (ZalneVikBoard) are
// attached from the first use on, as if plugged in; a test may attach its own board or detach one
// (UsbBoards.Attach/Detach), and with no board attached ConnectTo fails with "device not found".
using System.Collections.Concurrent;
using System.ComponentModel;

namespace Lanlefen
{
    /// <summary>A stand-in device: takes one written frame and returns the bytes the host reads back.</summary>
    public interface IUsbBoard
    {
        /// <summary>Returns the reply bytes for <paramref name="frame"/>; null or empty means no reply.</summary>
        byte[] Answer(byte[] frame);
    }

    /// <summary>The stand-in boards "plugged in", by device interface GUID.</summary>
    public static class UsbBoards
    {
        private static readonly ConcurrentDictionary<Guid, IUsbBoard> boards = new ConcurrentDictionary<Guid, IUsbBoard>();

        /// <summary>A program finds both boards plugged in when it first connects.</summary>
        static UsbBoards()
        {
            Attach(AfmBoard.DeviceInterfaceGuid, new AfmBoard());
            Attach(ZalneVikBoard.DeviceInterfaceGuid, new ZalneVikBoard());
        }

        public static void Attach(Guid deviceInterfaceGuid, IUsbBoard board) => boards[deviceInterfaceGuid] = board;

        public static void Detach(Guid deviceInterfaceGuid) => boards.TryRemove(deviceInterfaceGuid, out _);

        internal static IUsbBoard Find(Guid deviceInterfaceGuid) => boards.TryGetValue(deviceInterfaceGuid, out var board) ? board : null;
    }

    /// <summary>One USB connection: writes go to the board, its replies are read back one per Read.</summary>
    public class WinUsbDriver
    {
        private IUsbBoard board;
        private BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();
        private CancellationTokenSource readCancel = new CancellationTokenSource();

        public void ConnectTo(Guid deviceInterfaceGuid, string vidPidFilter)
        {
            board = UsbBoards.Find(deviceInterfaceGuid)
                ?? throw new Win32Exception(2, $"Device not found ({vidPidFilter}, {deviceInterfaceGuid:B}).");
            replies = new BlockingCollection<byte[]>();
            readCancel = new CancellationTokenSource();
        }

        public void Write(byte[] buffer, int count)
        {
            var reply = (board ?? throw new Win32Exception(6, "The handle is invalid.")).Answer(buffer.Take(count).ToArray());
            if (reply != null && reply.Length > 0)
            {
                replies.Add(reply);
            }
        }

        /// <summary>Blocks until a reply is there; returns count 0 once PrepareDisconnect was called.</summary>
        public void Read(ref byte[] buffer, out int count)
        {
            count = 0;
            try
            {
                var reply = replies.Take(readCancel.Token);
                if (reply.Length > buffer.Length)
                {
                    Array.Resize(ref buffer, reply.Length);
                }
                reply.CopyTo(buffer, 0);
                count = reply.Length;
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void PrepareDisconnect() => readCancel.Cancel();

        public void Disconnect() => board = null;
    }
}
