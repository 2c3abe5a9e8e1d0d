/*
 * Base for background workers: a subclass supplies WorkerThreadMain, and a named constructor or
 * CreateWorker builds a thread without starting it. After StartWorker, each worker's thread blocks
 * on one shared static event until GoWorkerThreads releases them together. That event stays set,
 * so workers started later run at once. StopWorker and Dispose abort the thread and wait for it,
 * and Worker swallows the resulting ThreadAbortException.
 */
using System;
using System.Threading;

namespace DeviceFirmwareUpdaterPC
{
    public abstract class WorkerThread : IDisposable
    {
        /// <summary>
        /// Once set it is never reset, so it releases every current and future worker.
        /// </summary>
        private static readonly ManualResetEvent s_startWorkersEvent = new ManualResetEvent(false); //// get workers to start working
        private readonly AutoResetEvent _evResume = new AutoResetEvent(false);

        #region "Constructors"

        /// <summary>
        /// Leaves no thread, so StartWorker does nothing until CreateWorker is called.
        /// </summary>
        protected WorkerThread()
        {
            _worker = null;
        }

        protected WorkerThread(string workerName) : this(workerName, ThreadPriority.Normal)
        {
        }

        protected WorkerThread(string workerName, ThreadPriority priority)
        {
            CreateWorker(workerName, priority);
        }

        ~WorkerThread()
        {
            // Passes false so the finalizer never touches the thread.
            Dispose(false);
        }

        #endregion

        public static void GoWorkerThreads() //// get workers to start working
        {
            s_startWorkersEvent.Set();
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void WorkerThreadMain();
        protected readonly object SyncLock = new object();

        protected DateTime WorkStartDt;

        #region "Protected Methods"

        protected virtual void Dispose(bool disposing)
        {
            lock (SyncLock)
            {
                if (!Disposed)
                {
                    // A worker that was never created, or was cleared by StopWorker, has no thread.
                    if (disposing && _worker != null)
                    {
                        // Abort raises ThreadAbortException inside Worker, which catches it, and
                        // Join then waits for the thread to end.
                        _worker.Abort();
                        // An unstarted thread cannot be joined.
                        if (_worker.IsAlive) _worker.Join();
                    }
                    Disposed = true;
                }
            }
        }

        protected void CreateWorker(string workerName)
        {
            CreateWorker(workerName, ThreadPriority.Normal);
        }

        protected void CreateWorker(string workerName, ThreadPriority priority)
        {
            // Only built here. StartWorker starts it, and calling CreateWorker again replaces the
            // reference.
            _worker = new Thread(Worker)
            {
                Name = workerName,
                IsBackground = true,
                Priority = priority
            };
        }

        protected void StartWorker()
        {
            if (_worker != null)
            {
                _worker.Start();
            }
        }
        #endregion

        public void StopWorker()
        {
            if (_worker != null)
            {
                _worker.Abort();
                // An unstarted thread cannot be joined.
                if (_worker.IsAlive) _worker.Join();
                // Cleared so StartWorker and Dispose skip it and Name reports "No Name".
                _worker = null;
            }
        }

        protected bool Disposed;

        #region "Private methods"

        private void Worker()
        {
            s_startWorkersEvent.WaitOne(); //// all workers wait at this line

            try
            {
                WorkerThreadMain();
            }
            catch (ThreadAbortException)
            {
            }
        }

        #endregion

        #region "Properties"

        public string Name
        {
            get
            {
                // Reports "No Name" when no thread has been created or it has been cleared.
                return _worker != null ? _worker.Name : "No Name";
            }
        }

        public void Resume()
        {
            _evResume.Set();
        }
        #endregion
        Thread _worker;
    }
}
