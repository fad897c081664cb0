using System;
using System.Threading;

namespace RENBEREN.Device.Events
{
    /// <summary>
    /// Synchronization helper class
    /// </summary>
    public class SyncEvents : IDisposable
    {
        private EventWaitHandle _newItemEvent;
        private EventWaitHandle _exitThreadEvent;
        private WaitHandle[] _eventArray;
        private bool disposed = false;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SyncEvents()
        {
            // Auto-reset: each Set releases one waiting worker and then clears, so one signal
            // means one wake-up.
            _newItemEvent = new AutoResetEvent(false);
            // Manual-reset: stays signalled once set, so every worker sees the stop request,
            // including ones that wait later.
            _exitThreadEvent = new ManualResetEvent(false);
            // WaitHandle.WaitAny returns the lowest signalled index, so callers read 0 as new item
            // and 1 as exit; swapping the entries changes that meaning.
            _eventArray = new WaitHandle[2];
            _eventArray[0] = _newItemEvent;
            _eventArray[1] = _exitThreadEvent;
        }

        /// <summary>
        /// Returns exit thread event handle
        /// </summary>
        public EventWaitHandle ExitThreadEvent
        {
            get { return _exitThreadEvent; }
        }

        /// <summary>
        /// Returns new item event handle
        /// </summary>
        public EventWaitHandle NewItemEvent
        {
            get { return _newItemEvent; }
        }

        /// <summary>
        /// Returns wait handles
        /// </summary>
        public WaitHandle[] EventArray
        {
            // Hands out the internal array itself; changing its entries affects every caller.
            get { return _eventArray; }
        }

        ~SyncEvents()
        {
            // false keeps the finalizer from touching the handles, which have their own
            // finalization.
            Dispose(false);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (disposed) return;
            if (disposing)
            {
                _newItemEvent.Dispose();
                _exitThreadEvent.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Public dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
