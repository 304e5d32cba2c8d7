using System;
using System.Collections.Generic;
using System.Threading;

namespace Telvanex.Devices
{
    /// <summary>
    /// Grants exclusive use of a resource. A lock is not bound to a thread: it is held until the
    /// returned control is disposed, which runs the unlock actions and then frees the resource.
    /// </summary>
    public class LockManager
    {
        public enum LockResources
        {
            Bot
        }

        public interface ILockControl : IDisposable
        {
            /// <summary>
            /// Runs when the lock is released.
            /// </summary>
            void AddUnlockAction(Action a);
        }

        private readonly Dictionary<LockResources, SemaphoreSlim> semaphores = new();

        /// <summary>
        /// Waits until the resource is free.
        /// </summary>
        public ILockControl Lock(LockResources r)
        {
            var s = GetSemaphore(r);
            s.Wait();
            return new LockControl(s);
        }

        /// <summary>
        /// Takes the resource only when it is free at once.
        /// </summary>
        public bool TryLock(LockResources r, out ILockControl lc)
        {
            var s = GetSemaphore(r);
            lc = s.Wait(0) ? new LockControl(s) : null;
            return lc != null;
        }

        private SemaphoreSlim GetSemaphore(LockResources r)
        {
            lock (semaphores)
            {
                if (!semaphores.TryGetValue(r, out var s))
                    semaphores[r] = s = new SemaphoreSlim(1, 1);
                return s;
            }
        }

        private class LockControl : ILockControl
        {
            private readonly SemaphoreSlim semaphore;
            private readonly List<Action> unlockActions = new();
            private int disposed;

            public LockControl(SemaphoreSlim semaphore) => this.semaphore = semaphore;

            public void AddUnlockAction(Action a) => unlockActions.Add(a);

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 1)
                    return;
                try
                {
                    foreach (var a in unlockActions)
                        a();
                }
                finally
                {
                    semaphore.Release();
                }
            }
        }
    }
}
