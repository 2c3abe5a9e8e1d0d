using System;
using System.Threading;
using System.Windows.Forms;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Messages;
using DeviceFirmwareUpdaterPC.Messages.Reply;
using DeviceFirmwareUpdaterPC.Proxy;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Device.Physical
{
	public class LoggerDevice : ILoggerDevice, IDisposable
	{
		private BootstrapCommunicationThread _bootstrapCommunicationThread;
		private Protocol _protocol;
		private readonly Port _port;
		private readonly int _portNum;
		private readonly bool _updateFirmware;
		private DeviceProxy.CommandHandler _commandHandler;
		private readonly ManagerProperties _managerProperties;
		private bool _isDisposed;

		public LoggerDevice(Port port, bool updateFirmware, int portNum)
		{
			_port = port;
			_portNum = portNum;
			_updateFirmware = updateFirmware;			
			_managerProperties = Manager.Instance.GetProperties(portNum);
		}

		#region ILoggerDevice implementation

		public event RefreshProgressHandler OnRefreshProgress;
		public event FileUploadCompleteHandler OnFileUploadComplete;
		public event StatusErrorHandler OnAddError;

		public void SetMessageHandlers(DeviceProxy.CommandHandler commandHandler)
		{
			_commandHandler = commandHandler;
			_protocol = new Protocol(_port, _portNum);
			if (_updateFirmware)
			{
				// The worker starts from its constructor, so SetMessageHandlers must be called
				// after the port and handler are ready and at most once per device.
				_bootstrapCommunicationThread =
					new BootstrapCommunicationThread(this, _managerProperties.SelectedModelType.ToString());
			}
		}
	
		#endregion
		
		#region IDisposable

		public void Dispose()
		{
			// Dispose of unmanaged resources.
			Dispose(true);
		}

	    private void Dispose(bool callIsFromUserCode)
	    {
	        if (_isDisposed) return;

	        // If the call is via user code, not via the finalizer.
	        if (callIsFromUserCode)
	        {
	            if (_bootstrapCommunicationThread != null)
	            {
	                _bootstrapCommunicationThread.StopWorker();
	            }
	            // _protocol is created only in SetMessageHandlers, so it is null before that call.
	            _protocol?.Dispose();
	        }

	        _isDisposed = true;

	        if (_bootstrapCommunicationThread != null)
	        {
	            _bootstrapCommunicationThread.StopWorker();
	        }
	    }

	    #endregion
	
		/// <summary>
		/// Bootstrap communication with device
		/// </summary>
		private class BootstrapCommunicationThread : WorkerThread
		{
			private readonly LoggerDevice _device;

			public BootstrapCommunicationThread(LoggerDevice device, string name)
				: base("BootstrapCommunicationThread-" + name + "-" + DateTime.Now)
			{
				_device = device;
				StartWorker();
			}

			protected override void WorkerThreadMain()
			{
				var bTerminate = false;
				var bFirstMsg = false;
				var tries = 0;

				//Let's refresh the number of bytes transmitted and the progress control
				_device.OnRefreshProgress?.Invoke(_device._managerProperties.ProgControl);
				
				Cursor.Current = Cursors.WaitCursor;

				//This needs to be a little longer than the bootstrap site
				// for some reason.  If not it times out.  Because the bootstrap site reports an actual progress
				// it doesn't time out.
				_device._protocol.Start(Constants.PORT_OFF_WAIT_TIME_MS);

				Cursor.Current = Cursors.Default;
				
				while (!bTerminate)
				{
					try
					{
						CommandKind cmd;

						// Check to see if we've received the "StartUpload" command yet
						if (!bFirstMsg)
						{
							// Wait until we receive a 'StartUpload' Command Message from the device
							while (!_device._protocol.WasStartUploadCommandReceived(Constants.MAX_WAIT_FOR_UPLOAD_COMMAND_MS, Constants.MAX_WAIT_FOR_COMMAND_BYTE_MS, out cmd))
							{
								// do nothing
							}

							bFirstMsg = true;
							_device.OnAddError?.Invoke(Constants.COMMUNICATIONS_ESTABLISHED);
							_device.OnAddError?.Invoke(Environment.NewLine);
							_device.OnAddError?.Invoke(Constants.DO_NOT_POWER_OFF);
						}
						else
						{
							if (!_device._protocol.WasCommandReceived(Constants.MAX_WAIT_FOR_COMMAND_MS, Constants.MAX_WAIT_FOR_COMMAND_BYTE_MS, out cmd))
							{
								// tries is checked then incremented, so a miss is retried while it
								// was 0, 1 or 2: three silent or reported retries, and the fourth
								// consecutive miss ends the session with a timeout.
								if (tries++ < Constants.MAX_RETRIES)
								{
									// The first retry is not reported; only retries #2 and #3 add
									// a status line.
									if (tries > 1)
									{
										_device.OnAddError?.Invoke("Failed to receive the next message from device. Retry attempt #" + tries);
									}
									continue; 
								}
								_device.OnAddError?.Invoke("Failed to receive the next message from device. Terminating communication");
								_device._managerProperties.CurState = UploadState.Idle;
								_device._managerProperties.UploadResult = UploadResult.Timeout;
								_device.OnFileUploadComplete?.Invoke();

								break;
							}
						}

						//Reset to attempt if we retry
						tries = 0;
						var msg = _device._protocol.ReceiveMessage(cmd, _device._managerProperties);
						if (msg is IFirmwareCommand)
						{
							var command = (IFirmwareCommand) msg;
							IFirmwareReply reply = null;
							
							try
							{
								// The handler may leave reply null, which is treated as the end of
								// the exchange below.
								_device._commandHandler?.Invoke(command, out reply);
							}
							finally
							{
								//With the S7 (keyless) the parameter download doesn't use the bootstrap
								//protocol, i.e. we never get the ProgramDataOkReply.  So we can now
								//exit the thread
								if (reply == null || reply is ProgramDataOkReply)
								{
									// UploadResult is not set on this path, so the outcome is
									// whatever value ManagerProperties already held.
									_device._managerProperties.CurState = UploadState.Idle;
									_device.OnFileUploadComplete?.Invoke();
									bTerminate = true;
								}
								else
								{
									// Runs in finally, so if the handler throws with a non-null
									// reply, that reply is still sent before the exception reaches
									// the general catch and the result becomes Terminated.
									_device._protocol.SendOutgoingReply(reply);
								}
								
								_device.OnRefreshProgress?.Invoke(_device._managerProperties.ProgControl);
							}
						}
					}
					catch (ThreadAbortException)
					{
						// Reached when the worker thread is aborted, e.g. through StopWorker, and
						// reported as a cancelled upload.
						_device._managerProperties.CurState = UploadState.Idle;
						_device._managerProperties.UploadResult = UploadResult.Cancelled;
						_device.OnFileUploadComplete?.Invoke();
						break;
					}
					catch (Exception)
					{
						//Everything passes through here if we fail to send...
						_device._managerProperties.CurState = UploadState.Idle;
						_device._managerProperties.UploadResult = UploadResult.Terminated;
						_device.OnFileUploadComplete?.Invoke();

						break;
					}
				}
			}
		}
	}
}
