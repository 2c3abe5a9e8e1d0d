using System;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Proxy;

namespace DeviceFirmwareUpdaterPC.Device.Physical
{
    /// <summary>
    /// A device connection that reports progress, completion and errors through events. It is
    /// disposed to release its port.
    /// </summary>
    public interface ILoggerDevice : IDisposable
    {
        event RefreshProgressHandler OnRefreshProgress;
        event FileUploadCompleteHandler OnFileUploadComplete;
        event StatusErrorHandler OnAddError;

        /// <summary>
        /// Pass a DeviceProxy CommandHandler to a port to communicate with the device.
        /// </summary>
        /// <param name="commandHandler"></param>
        void SetMessageHandlers(DeviceProxy.CommandHandler commandHandler);
    }

    /// <summary>
    /// Called with the current record on each progress update.
    /// </summary>
    public delegate void RefreshProgressHandler(ProgControlRecord record);

    public delegate void StatusErrorHandler(string error);

    public delegate void FileUploadCompleteHandler();
}
