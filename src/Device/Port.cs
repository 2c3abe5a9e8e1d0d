using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Device.Physical.SerialPort;
using DeviceFirmwareUpdaterPC.Firmware;

namespace DeviceFirmwareUpdaterPC.Device
{
	/// <summary>
	/// Si serial port class defines the operations that are applicable to
	/// all kinds of Serial port protocols.
	/// </summary>
	public class Port : System.IO.Ports.SerialPort
	{
		private readonly bool _updateFirmware;

		private ILoggerDevice _device;
		protected readonly int PortNum;

		private readonly DeviceRuntime _deviceRuntime;

		public event StatusErrorHandler OnSetStatus;
		public event StatusErrorHandler OnAddError;
		public event RefreshProgressHandler OnRefreshProgress;
		public event FileUploadCompleteHandler OnFileUploadComplete;

		/// <summary>
		/// Parameterized constructor to instantiate Serial port class
		/// </summary>
		/// <param name="portNum">The port number.</param>
		/// <param name="settings">Serial Port Setting details</param>
		/// <exception cref="ArgumentException">when user settings are not correct</exception>
		protected Port(int portNum, ISerialSettings settings):this(portNum, settings, true)
		{	
		}

		/// <summary>
		/// Parameterized constructor to instantiate Serial port class
		/// </summary>
		/// <param name="portNum">The port number.</param>
		/// <param name="settings">Serial Port Setting details</param>
		/// <param name="updateFirmware"></param>
		/// <exception cref="ArgumentException">when user settings are not correct</exception>
		protected Port(int portNum, ISerialSettings settings, bool updateFirmware)
		{
			// Validate the desired port
			ValidatePortName(settings.Name);
			// Throws ArgumentException before any setting is applied if the name is empty or not
			// in the current list of system ports.
			PortName = settings.Name;
			BaudRate = settings.BaudRate;
			DataBits = settings.DataBits;
			StopBits = settings.StopBits;
			Parity = settings.Parity;
			Handshake = settings.HandShake;
			DtrEnable = settings.DtrEnable;
			RtsEnable = settings.RtsEnable;
			PortNum = portNum;
			_updateFirmware = updateFirmware;

			// Start runs inside the constructor, so the device and its runtime exist as soon as a
			// port object does, and Stop must be called to release them.
			_deviceRuntime = new DeviceRuntime(portNum);
			Start();
		}

		/// <summary>
		/// Validates the serial port name.
		/// </summary>
		/// <param name="portName">Name of the port.</param>
		/// <exception cref="ArgumentException">When the port name does not exists</exception>
		private static void ValidatePortName(string portName)
		{
			if (string.IsNullOrEmpty(portName))
			{
				throw new ArgumentException("Missing port name");
			}

			if (!DoesPortExist(portName))
			{
				throw new ArgumentException(String.Format("The port {0} does not exist", portName));
			}
		}

		/// <summary>
		/// Whether this port physically exists
		/// </summary>
		/// <param name="portName"></param>
		/// <returns></returns>
		private static bool DoesPortExist(string portName)
		{
			foreach (var possiblePort in GetPortNames())
			{
				if (possiblePort == portName)
				{
					return true;
				}
			}
			return false;
		}

		#region Public methods
		/// <summary>
		/// The system's serial port names and the names of the COM* entries in the working folder,
		/// where Mono on Linux opens a port named "COMn"; only names that begin with "COM", as the
		/// program opens ports as "COM" and a number.
		/// </summary>
		public new static string[] GetPortNames()
		{
			return System.IO.Ports.SerialPort.GetPortNames()
				.Concat(Directory.GetFileSystemEntries(".", "COM*").Select(Path.GetFileName))
				.Where(name => name.StartsWith("COM")).ToArray();
		}

		/// <summary>
		/// Releases all underlying objects and threads.
		/// </summary>
		public void Stop()
		{
			// Handlers are removed after Dispose, and the field is then nulled so Stop can be
			// called again without touching the device.
			Power(false);
			Close();
			if (_device != null)
			{
				_device.Dispose();
				_device.OnFileUploadComplete -= FileUploadComplete;
				_device.OnRefreshProgress -= RefreshProgress;
				_device.OnAddError -= UpdateStatus;
			}
			_device = null;
			_deviceRuntime.Stop();
		}

		private void Start()
		{
			_device = new LoggerDevice(this, _updateFirmware, PortNum);
			_device.OnFileUploadComplete += FileUploadComplete;
			_device.OnRefreshProgress += RefreshProgress;
			_device.OnAddError += UpdateStatus;
			_deviceRuntime.Start(_device);
		}

		/// <summary>
		/// Opens the port.
		/// </summary>
		/// <param name="portOffWaitTimeMs">The port off wait time ms.</param>
		public void OpenPort(int portOffWaitTimeMs)
		{
			// Always closes first and waits portOffWaitTimeMs, so reopening an already open port
			// still gives a settle gap. Open failures are swallowed, and callers see them later as
			// failed reads or writes.
			try
			{
				ClosePort(portOffWaitTimeMs);
				Open();
				DiscardInBuffer();
				DiscardOutBuffer();
				Power(true);
			}
			catch (Exception)
			{
				Power(false);
			}
		}

		/// <summary>
		/// Closes the port.
		/// </summary>
		/// <param name="portOffWaitTimeMs">The port off wait time (in ms).</param>
		public void ClosePort(int portOffWaitTimeMs)
		{
			Power(false);
			Close();
			Thread.Sleep(portOffWaitTimeMs);
		}

		/// <summary>
		/// Has no effect on the line. Switching on only asks the user to power cycle the device by
		/// hand, and switching off does nothing.
		/// </summary>
		private void Power(bool on)
		{
			if (on)
			{
				UpdateStatus(Environment.NewLine + Constants.RESTART_DEVICE + Environment.NewLine);
			}
		}
		#endregion

		protected void UpdateStatus(string status)
		{
			if (OnSetStatus != null)
			{
				OnSetStatus(status);
			}
		}

		protected void AddError(string error)
		{
			if (OnAddError != null)
			{
				OnAddError(error);
			}
		}

		private void RefreshProgress(ProgControlRecord record)
		{
			if (OnRefreshProgress != null)
			{
				OnRefreshProgress(record);
			}
		}

		private void FileUploadComplete()
		{
			if (OnFileUploadComplete != null)
			{
				OnFileUploadComplete();
			}
		}
	}
}
