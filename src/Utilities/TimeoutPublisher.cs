/*
 * Observer contract for timeouts: publishers register and unregister listeners, and OnTimeout
 * receives the publisher, so one listener can tell several publishers apart.
 */
namespace DeviceFirmwareUpdaterPC.Utilities
{
    public interface ITimeoutListener
    {
        void OnTimeout(ITimeoutPublisher publisher);
    }

    public interface ITimeoutPublisher
    {
        void RegisterListener<T>(T listener) where T : ITimeoutListener;
        void UnregisterListener<T>(T listener) where T : ITimeoutListener;
        void NotifyTimeout();
    }
}
