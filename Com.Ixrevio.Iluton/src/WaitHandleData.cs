/*
 * Lets one thread hand a value to another that is waiting with a timeout. An AutoResetEvent does
 * the signalling, so each Set releases a single waiter and then resets. The value is stored before
 * the signal is raised.
 */
using System;
using System.Threading;

namespace Com.Ixrevio.Iluton {
    public class WaitHandleData<Entry> {
        private AutoResetEvent waitHandle;
        private Entry result;

        public WaitHandleData() {
            this.waitHandle = new AutoResetEvent(false);
        }

        public void Set() {
            this.waitHandle.Set();
        }

        /// <summary>
        /// The result is stored before signalling, so the released waiter reads the new value.
        /// </summary>
        public void Set(Entry entry) {
            this.result = entry;
            this.Set();
        }

        /// <summary>
        /// On timeout this returns false with entry left at default; it does not read a stale
        /// result.
        /// </summary>
        public Boolean WaitOne(int miliseconds, out Entry entry) {
            entry = default(Entry);
            if (!this.waitHandle.WaitOne(miliseconds)) return false;

            entry = this.result;
            return true;
        }

        /// <summary>
        /// This overload is for signals that carry no value, or where the stored value is not
        /// needed.
        /// </summary>
        public Boolean WaitOne(int miliseconds) {
            return this.waitHandle.WaitOne(miliseconds);
        }
    }
}
