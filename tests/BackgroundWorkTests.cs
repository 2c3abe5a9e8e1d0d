/*
 * Checks two pieces of background machinery: a worker thread blocked in an endless sleep can be
 * stopped and disposed, and a device with no handlers set can be disposed. It also checks that the
 * idle-timeout publisher is a single shared instance that passes itself to each registered
 * listener.
 */
using System.Threading;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Utilities;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    public class BackgroundWorkTests
    {
        /// <summary>
        /// The worker starts from its constructor and then sleeps forever, so the test passes only
        /// if StopWorker and Dispose both return while the thread is blocked.
        /// </summary>
        private sealed class Sleeper : WorkerThread
        {
            public Sleeper() : base("Sleeper")
            {
                StartWorker();
            }

            protected override void WorkerThreadMain()
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private sealed class Listener : ITimeoutListener
        {
            public ITimeoutPublisher Publisher;

            public void OnTimeout(ITimeoutPublisher publisher)
            {
                // Stores the publisher it was called with so that the test can check which object
                // raised the timeout.
                Publisher = publisher;
            }
        }

        [Fact]
        public void StoppedWorkerAndDeviceWithoutHandlersAreDisposed()
        {
            var worker = new Sleeper();
            worker.StopWorker();
            worker.Dispose();

            new LoggerDevice(null, true, 230).Dispose();
        }

        [Fact]
        public void IdleDetectionIsOneInstanceThatNotifiesItsListeners()
        {
            var listener = new Listener();
            IdleDetection.Instance.RegisterListener(listener);

            IdleDetection.Instance.NotifyTimeout();

            Assert.Same(IdleDetection.Instance, listener.Publisher);
            // IdleDetection.Instance is shared by every test, so the listener is removed to keep
            // it from receiving later timeouts.
            IdleDetection.Instance.UnregisterListener(listener);
        }
    }
}
