using System;
using System.IO;
using System.Text;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Device.Ubicom
{
	/// <summary>
	/// Loads a binary image into a Ubicom through its command menu and a YModem transfer of
	/// 1024-byte blocks. The transfer runs on a worker that waits for WorkerThread.GoWorkerThreads.
	/// </summary>
	internal class YModem : WorkerThread
	{
		private readonly string _binaryFilenameAndPath;
		private readonly ManagerProperties _managerProperties;
		private readonly System.IO.Ports.SerialPort _port;

		public delegate void ProgressHandler(int value);
		public delegate void RefreshHandler();

		public event ProgressHandler ProgressIncremented;
		public event ProgressHandler ProgressReset;
		public event ProgressHandler ProgramStopped;
		public event ProgressHandler MaxSet;
		public event RefreshHandler ProgressUpdated;
		public event Controller.MessageHandler ErrorAdded;
		public event Controller.MessageHandler StatusChanged;

		/// <summary>
		/// Starts the worker at once; it begins the upload when the workers are released.
		/// </summary>
		/// <param name="binaryFilenameAndPath">The image to send.</param>
		/// <param name="portName">The port name, e.g. "COM3"; its digits select the port's
		/// ManagerProperties.</param>
		public YModem(string binaryFilenameAndPath, string portName)
			: base("YModem-" + portName + "-" + DateTime.Now)
		{
			_binaryFilenameAndPath = binaryFilenameAndPath;
			_managerProperties = Manager.Instance.GetProperties(portName.Substring(3).StrToInt(0));
			_port = new System.IO.Ports.SerialPort(portName, Constants.UBICOM_COMMAND_BAUDRATE)
			{
				ReadTimeout = Constants.IO_TIMEOUT_MILLISECONDS
			};
			StartWorker();
		}

		/// <summary>
		/// Stops the transfer and frees the port.
		/// </summary>
		public void StopProgram()
		{
			StopWorker();
			_port.Close();
		}

		protected override void WorkerThreadMain()
		{
			var result = UploadResult.Failed;
			try
			{
				if (Upload())
				{
					result = UploadResult.Passed;
				}
			}
			catch (Exception e) when (!(e is System.Threading.ThreadAbortException))
			{
				ErrorAdded?.Invoke(Constants.UBICOM_READBYTE_FAILED);
			}
			finally
			{
				_managerProperties.UploadResult = result;
				_port.Close();
				ProgramStopped?.Invoke((int)result);
			}
		}

		/// <summary>
		/// Runs every step in turn; the first that fails reports its error and ends the upload.
		/// </summary>
		private bool Upload()
		{
			byte[] image;
			SetStatus(Constants.READING_BINARY_FILE_MSG);
			try
			{
				image = File.ReadAllBytes(_binaryFilenameAndPath);
			}
			catch (Exception)
			{
				return Check(false, Constants.FIRMWARE_READ_FAILED);
			}

			// One step a block, and the extra ones for the long wait through the sector erase.
			var blockCount = (image.Length + Constants.DATA_SIZE - 1) / Constants.DATA_SIZE;
			MaxSet?.Invoke(blockCount + Constants.EXTRA_INCREMENTS);
			ProgressReset?.Invoke(0);
			ProgressUpdated?.Invoke();

			SetStatus(Constants.OPENING_SERIAL_PORT_MSG);
			try
			{
				_port.Open();
			}
			catch (Exception)
			{
				return Check(false, Constants.COMPORT_UNAVAILABLE_ERROR);
			}
			_managerProperties.ProgrammingStartTime = DateTime.Now;

			SetStatus(Constants.UBICOM_ENTER_COMMAND_MODE);
			if (!Check(Write(Constants.ESC) && WaitForText(Constants.UBICOM_UI_STARTSTRING, Constants.MAXIMUM_TIMEOUTS),
				Constants.UBICOM_PREPARE_FAILED))
			{
				return false;
			}

			SetStatus(Constants.UBICOM_SELECT_PROGRAM_FIRMWARE);
			if (!Write(Constants.ONE + Constants.CR))
			{
				return false;
			}
			_port.BaudRate = Constants.UBICOM_BAUDRATE;

			SetStatus(Constants.UBICOM_ERASING_SECTORS);
			if (!Check(WaitForByte(Constants.C, Constants.LONG_MAXIMUM_TIMEOUTS, Constants.EXTRA_INCREMENTS),
				Constants.UBICOM_NO_INIT_C))
			{
				return false;
			}
			_managerProperties.HasProgrammingStarted = true;

			// Block 0 holds the file name, a NUL and the size in decimal digits.
			SetStatus(Constants.UBICOM_SENDING_OPEN);
			var header = Encoding.ASCII.GetBytes(Path.GetFileName(_binaryFilenameAndPath) + (char)Constants.NULL + image.Length);
			if (!Check(SendBlock(MakeBlock(0, header, 0, header.Length, Constants.NULL)), Constants.UBICOM_NO_INIT_ACK)
				|| !Check(WaitForByte(Constants.C, Constants.MAXIMUM_TIMEOUTS, 0), Constants.UBICOM_ASK_FAILED))
			{
				return false;
			}
			SetStatus(Constants.UBICOM_INIT_SUCCESS);

			SetStatus(Constants.UBICOM_SENDING_BLOCKS_MSG);
			for (var block = 0; block < blockCount; block++)
			{
				var offset = block * Constants.DATA_SIZE;
				var count = Math.Min(Constants.DATA_SIZE, image.Length - offset);
				if (!Check(SendBlock(MakeBlock((byte)(block + 1), image, offset, count, Constants.SUB)),
					Constants.UBICOM_NO_ACK_RECIEVED))
				{
					return false;
				}
				ProgressIncremented?.Invoke(1);
				ProgressUpdated?.Invoke();
			}

			SetStatus(Constants.UBICOM_SENDING_CLOSE);
			if (!Check(SendBlock(new[] { Constants.EOT }), Constants.UBICOM_NO_EOT_ACK)
				|| !Check(WaitForByte(Constants.C, Constants.MAXIMUM_TIMEOUTS, 0), Constants.UBICOM_NO_CLOSE_C)
				|| !Check(SendBlock(MakeBlock(0, image, 0, 0, Constants.NULL)), Constants.UBICOM_NO_CLOSE_ACK)
				|| !Check(WaitForText(Constants.UBICOM_CONFIRMATION_MSG, Constants.MAXIMUM_TIMEOUTS), Constants.UBICOM_CONFIRM_FAILED))
			{
				return false;
			}
			SetStatus(Constants.UBICOM_CONFIRMATION_MSG);
			_managerProperties.HasProgrammingStarted = false;

			SetStatus(Constants.UBICOM_RESTARTING);
			if (!Check(Write(Constants.FOUR + Constants.CR)
				&& WaitForText(Constants.UBICOM_JUMPING_TO_APPLICATION_FEEDBACK, Constants.MAXIMUM_TIMEOUTS),
				Constants.UBICOM_RESTART_FAILED))
			{
				return false;
			}
			SetStatus(Constants.JUMPING_TO_APPLICATION_MSG);
			return true;
		}

		/// <summary>
		/// Builds an STX block: number, its complement, DATA_SIZE bytes of data padded with fill,
		/// then the CRC-16 of the data, high byte first.
		/// </summary>
		private static byte[] MakeBlock(byte number, byte[] data, int offset, int count, byte fill)
		{
			var block = new byte[Constants.CRC_B_POS + 1];
			block[Constants.STX_POS] = Constants.STX;
			block[Constants.BYTE_NUM_POS] = number;
			block[Constants.INV_BYTE_NUM_POS] = (byte)~number;
			for (var i = 0; i < Constants.DATA_SIZE; i++)
			{
				block[Constants.HEADER_SIZE + i] = i < count ? data[offset + i] : fill;
			}

			// CRC-16 with polynomial 0x1021 and initial value 0, as YModem's receivers check it.
			ushort crc = 0;
			for (var i = Constants.HEADER_SIZE; i < Constants.CRC_A_POS; i++)
			{
				crc ^= (ushort)(block[i] << 8);
				for (var bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
				}
			}
			block[Constants.CRC_A_POS] = (byte)(crc >> 8);
			block[Constants.CRC_B_POS] = (byte)crc;
			return block;
		}

		/// <summary>
		/// Sends the data again on NAK or silence, up to MAXIMUM_TIMEOUTS times; true on ACK.
		/// </summary>
		private bool SendBlock(byte[] data)
		{
			for (var attempt = 0; attempt < Constants.MAXIMUM_TIMEOUTS; attempt++)
			{
				if (!Write(data))
				{
					return false;
				}

				// Other bytes, such as a late 'C', are skipped until an ACK, a NAK or a timeout.
				int answer;
				do
				{
					answer = ReadByte();
				}
				while (answer != -1 && answer != Constants.ACK && answer != Constants.NAK);

				if (answer == Constants.ACK)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Waits for the byte, skipping others; each of the first progressSteps timeouts steps the
		/// progress bar.
		/// </summary>
		private bool WaitForByte(byte expected, int maxTimeouts, int progressSteps)
		{
			var timeouts = 0;
			while (timeouts < maxTimeouts)
			{
				var received = ReadByte();
				if (received == expected)
				{
					return true;
				}
				if (received == -1 && timeouts++ < progressSteps)
				{
					ProgressIncremented?.Invoke(1);
				}
			}
			return false;
		}

		/// <summary>
		/// Reads until the text has arrived, kept across timeouts, or maxTimeouts reads time out.
		/// </summary>
		private bool WaitForText(string text, int maxTimeouts)
		{
			var received = new StringBuilder();
			var timeouts = 0;
			while (timeouts < maxTimeouts)
			{
				var b = ReadByte();
				if (b == -1)
				{
					timeouts++;
					continue;
				}
				received.Append((char)b);
				if (received.ToString().Contains(text))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// One byte, or -1 when none came within IO_TIMEOUT_MILLISECONDS.
		/// </summary>
		private int ReadByte()
		{
			try
			{
				return _port.ReadByte();
			}
			catch (TimeoutException)
			{
				return -1;
			}
		}

		private bool Write(string text)
		{
			return Write(Encoding.ASCII.GetBytes(text));
		}

		private bool Write(byte[] data)
		{
			try
			{
				_port.Write(data, 0, data.Length);
				return true;
			}
			catch (Exception)
			{
				ErrorAdded?.Invoke(Constants.UBICOM_WRITE_FAILED);
				return false;
			}
		}

		private bool Check(bool succeeded, string error)
		{
			if (!succeeded)
			{
				ErrorAdded?.Invoke(error);
			}
			return succeeded;
		}

		private void SetStatus(string status)
		{
			StatusChanged?.Invoke(status);
		}
	}
}
