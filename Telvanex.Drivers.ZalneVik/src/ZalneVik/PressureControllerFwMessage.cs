/*
 * Pairs a one-byte command identifier with its payload array; the constructor stores the array
 * reference as given and does not copy it.
 */
#nullable enable
namespace Telvanex.Drivers.ZalneVik
{
    internal class PressureControllerFwMessage
    {
        public PressureControllerFwMessage(byte commandId, byte[] commandPayload)
        {
            this.CommandId = commandId;
            this.Payload = commandPayload;
        }

        internal byte CommandId { get; }
        internal byte[] Payload { get; }
    }
}
