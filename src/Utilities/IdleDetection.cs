/*
 * A single shared instance runs a background thread that compares the last recorded activity time
 * with now. Once more than MAX_IDLE_SECONDS have passed, it calls each registered listener's
 * OnTimeout and resets the activity time, so another timeout needs a full idle period again.
 * Callers record activity through LastActivity, Pause halts polling, and Resume restarts the clock
 * before polling resumes. The lock keeps the timestamp consistent between callers and the polling
 * thread.
 */
using System;
using System.Threading;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public class IdleDetection : ITimeoutPublisher
    {
        #region Delegates

        private delegate void Timeout(ITimeoutPublisher publisher);

        #endregion

        #region Properties

        public DateTime LastActivity
        {
            set
            {
                lock (_lastActivityLock)
                {
                    _lastActivityTime = value;
                }
            }
        }

        public static IdleDetection Instance
        {
            get { return s_instance; }
        }

        #endregion

        #region Fields

        private DateTime _lastActivityTime = GetLocalTime();
        private readonly object _lastActivityLock = new object();
        private bool _doRun = true;
        /// <summary>
        /// Starts signaled so polling runs from the moment the thread starts.
        /// </summary>
        private readonly ManualResetEvent _wait = new ManualResetEvent(true);

        #endregion

        private event Timeout TimeoutEvent;

        /// <summary>
        /// The one instance, created when the class is first used.
        /// </summary>
        private static readonly IdleDetection s_instance = new IdleDetection();

        /// <summary>
        /// Runs once when s_instance is initialized, so only one polling thread exists.
        /// </summary>
        private IdleDetection()
        {
            var idleCheck = new Thread(CheckForExceededIdleTime)
            {
                Name = "IdleDetection-" + DateTime.Now,
                IsBackground = true
            };
            idleCheck.Start();
        }

        private void CheckForExceededIdleTime()
        {
            while (_doRun)
            {
                _wait.WaitOne();
                // Checked again after the wait so a stop requested while paused ends the loop as
                // soon as polling is released.
                if (!_doRun) return;

                DateTime scheduledPoint;
                lock (_lastActivityLock)
                {
                    // Example: with activity at 10:00:00 and a limit of 60 seconds, the timeout
                    // fires on the first check after 10:01:00.
                    scheduledPoint = _lastActivityTime.AddSeconds(Constants.MAX_IDLE_SECONDS); // Use to be idle time setting
                }
                DateTime now = GetLocalTime();
                if ((scheduledPoint < now))
                {
                    // Listeners run on this polling thread, not on the caller's thread.
                    s_instance.NotifyTimeout();
                    LastActivity = GetLocalTime();
                }

                // A timeout can be noticed up to one check interval after it is due.
                Thread.Sleep(Constants.CHECK_IDLE_TIME_INTERVAL_SECONDS * 1000);
            }
        }

        public void StopRunning()
        {
            _doRun = false;
        }

        public void Pause()
        {
            _wait.Reset();
        }

        public void Resume()
        {
            // The clock is reset before release, so time spent paused is not counted as idle.
            LastActivity = GetLocalTime();
            _wait.Set();
        }

        public void RegisterListener<T>(T listener) where T : ITimeoutListener
        {
            TimeoutEvent += listener.OnTimeout;
        }

        public void UnregisterListener<T>(T listener) where T : ITimeoutListener
        {
            TimeoutEvent -= listener.OnTimeout;
        }

        public void NotifyTimeout()
        {
            if (TimeoutEvent != null)
            {
                TimeoutEvent.Invoke(this);
            }
        }

        private static DateTime GetLocalTime()
        {
            return DateTime.Now;
        }
    }
}
