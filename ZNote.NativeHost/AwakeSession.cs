/*
 * Tracks one connection's keep-awake request. Start and Stop pass a fixed flag value to the
 * injected setter and treat a zero return as failure. Both must run on the thread that created the
 * object, and Dispose stops any request that is still active.
 */
using System;
using System.Threading;

namespace ZNote.NativeHost {
    internal sealed class AwakeSession : IDisposable {
        private readonly int ownerThread = Thread.CurrentThread.ManagedThreadId;
        private readonly Func<uint, uint> setState;
        internal bool Active { get; private set; }

        internal AwakeSession() : this(Native.SetThreadExecutionState) {}
        internal AwakeSession(Func<uint, uint> setter) { setState = setter; }

        private void CheckThread() {
            if (ownerThread != Thread.CurrentThread.ManagedThreadId) {
                throw new InvalidOperationException("Power requests belong to their connection thread.");
            }
        }

        internal bool Start() {
            CheckThread();
            // Active turns true only after a nonzero result, so a failed call leaves the state
            // unchanged and Start can be tried again.
            if (Active) return true;
            if (setState(Native.Required) == 0) return false;
            Active = true;
            return true;
        }

        internal bool Stop() {
            CheckThread();
            if (!Active) return true;
            if (setState(Native.Continuous) == 0) return false;
            Active = false;
            return true;
        }

        public void Dispose() { Stop(); }
    }
}
