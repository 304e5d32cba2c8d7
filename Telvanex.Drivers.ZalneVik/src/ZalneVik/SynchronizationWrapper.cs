/*
 * Pairs an outgoing command with a ManualResetEventSlim so that the sending thread can block until
 * the reader thread stores the reply and signals it.
 */
using System;
using System.Threading;

namespace Telvanex.Drivers.ZalneVik
{
    internal class SynchronizationWrapper : PressureControllerFwMessage, IDisposable
    {
        internal readonly ManualResetEventSlim WaitHandle;

        internal byte[] Response { get; private set; }
        internal SynchronizationWrapper(byte commandId, byte[] commandPayload)
            :base(commandId, commandPayload)
        {
            WaitHandle = new ManualResetEventSlim();
        }

        internal void SetResponse(byte[] response)
        {
            // The reply is stored before the event is set, so a waiter released by Set reads the
            // new response.
            Response = response;
            WaitHandle.Set();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
                WaitHandle.Dispose();
        }

        /// <summary>
        /// Does nothing here; derived wrappers may override it to keep messages seen while pending.
        /// </summary>
        internal virtual void AddMessage(PressureControllerFwMessage message)
        {
        }
    }
}
