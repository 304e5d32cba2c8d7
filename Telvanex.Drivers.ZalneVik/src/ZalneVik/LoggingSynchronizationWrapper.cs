/*
 * Keeps every message passed to AddMessage in a list, in the order received, and exposes that list
 * through MessageLog as an enumerable instead of handling the messages itself.
 */
#nullable enable
namespace Telvanex.Drivers.ZalneVik
{
    using System.Collections.Generic;

    internal class LoggingSynchronizationWrapper : SynchronizationWrapper
    {
        private readonly IList<PressureControllerFwMessage> messages = new List<PressureControllerFwMessage>();

        public LoggingSynchronizationWrapper(byte commandId, byte[] commandPayload)
            : base(commandId, commandPayload)
        {
        }

        internal IEnumerable<PressureControllerFwMessage> MessageLog => this.messages;

        internal override void AddMessage(PressureControllerFwMessage message)
        {
            this.messages.Add(message);
        }
    }
}
