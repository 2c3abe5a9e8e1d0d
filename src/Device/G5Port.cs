using System;
using System.Text;
using System.Threading;
using DeviceFirmwareUpdaterPC.Device.Physical.SerialPort;
using DeviceFirmwareUpdaterPC.Utilities.Forms;

namespace DeviceFirmwareUpdaterPC.Device
{
	/// <summary>
	/// G5 serial port class
	/// </summary>
	public class G5Port : Port
	{
		/// <summary>
		/// Cleared on a reply and set after the first reported failure, so a run of failing
		/// commands reports only one error until a command succeeds again.
		/// </summary>
		private bool _isNoError = true;
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="T:G5Port"/> class.
		/// </summary>
		public G5Port(int portNum) : base(portNum, new SerialSettings("COM" + portNum, Constants.GOES_BAUD_RATE)) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:G5Port"/> class.
		/// </summary>
		public G5Port(int portNum, bool updateFirmware) : base(portNum, new SerialSettings("COM" + portNum, Constants.GOES_BAUD_RATE), updateFirmware){ }
		#endregion

		#region Public methods
		/// <summary>
		/// Gets the device information.
		/// </summary>
		/// <param name="serialNumber">The serial number.</param>
		/// <param name="firmwareVersion">The firmware version. Please see ContorllerTable.xml</param>
		/// <returns>True if operation completes successfully, otherwise false</returns>
		public bool GetDeviceInformation(out string serialNumber, out string firmwareVersion)
		{
			// Starts empty because it is passed by ref to the input box, which shows it as the
			// initial text.
			serialNumber = string.Empty;
			firmwareVersion = null;

			string reply;
			string bootCodeVersion;

			// A null reply means the prompt never came or the command failed. A non-empty boot
			// code version with a null reply means the boot loader answered but the application
			// prompt did not.
			SendCommand("VER", out reply, out bootCodeVersion);

			if (reply != null && reply.StartsWith("VER"))
			{
				reply = reply.Replace("\r", "");
				// Carriage returns are dropped first so the split on '\n' gives one entry per
				// line.
				string[] lines = reply.Split('\n');
				//return the serial number after the correct amount of lines are acquired
				if (lines.Length == 6)
				{
					// The serial number is the text after the first ':' on the second line of the
					// reply.
					int indexPos = lines[1].IndexOf(':') + 1;
					if (indexPos != 0)
					{
						serialNumber = lines[1].Substring(indexPos).Trim();
						indexPos = lines[3].IndexOf(':') + 1;
						if (indexPos != 0)
						{
							// The fourth line after its ':' must hold exactly two space-separated
							// tokens, and the first is the firmware version. For example,
							// "Firmware: 1.23 B" gives "1.23".
							string[] tokens = lines[3].Substring(indexPos).Trim().Split(' ');

							if (tokens.Length == 2)
							{
								firmwareVersion = tokens[0];
								UpdateStatus("Detected serial number " + serialNumber + " , firmware version " + firmwareVersion);
								return true;
							}
						}
					}
				}

				AddError(Constants.GOES_PARSE_ERROR + CleanReply(reply));
				return false;
			}
			// The boot loader answered without a usable VER reply, so the serial number comes from
			// the user and the version from the last one recorded for it.
			if (!string.IsNullOrEmpty(bootCodeVersion))
			{
				UpdateStatus("Enter serial number in prompt");
				var result = InputBox.ShowDialog("Information Required", "Please enter Serial Number", ref serialNumber);
				if (result == System.Windows.Forms.DialogResult.OK)
				{
					firmwareVersion = Controller.GetFirmwareForSerialFromFile(serialNumber);
					if (!string.IsNullOrEmpty(firmwareVersion))
					{
						UpdateStatus("Serial number " + serialNumber + " , Last known firmware version " + firmwareVersion);
						return true;
					}
					else
					{
						AddError("Unable to find previous firmware version for this serial number");
						return false;
					}
				}
				AddError("No serial number entered. Unable to continue");
			}
			return false;
		}

		/// <summary>
		/// Sends the command to G5.
		/// </summary>
		/// <param name="command">The command to send.</param>
		/// <param name="reply">The full reply (without command and prompt)</param>
		/// <param name="bootCodeVersion">The boot code version.</param>
		protected void SendCommand(string command, out string reply, out string bootCodeVersion)
		{
			SendCommand(command, 0, out reply, out bootCodeVersion);
		}

		/// <summary>
		/// Sends the command to G5.
		/// </summary>
		/// <param name="command">The command to send.</param>
		/// <param name="retry">The retry count</param>
		/// <param name="reply">The full reply (without command and prompt)</param>
		/// <param name="bootCodeVersion">The boot code version.</param>
		protected void SendCommand(string command, int retry, out string reply, out string bootCodeVersion)
		{
			// The device takes a command only after a carriage return, which is written separately
			// after the command characters.
			byte[] cr = Encoding.ASCII.GetBytes("\r");
			byte[] b = new byte[1];
			StringBuilder sbReply = new StringBuilder(1000);
			string fromWhere = Constants.UNKNOWN_ERROR;
			bootCodeVersion = string.Empty;

			// This only probes the lock for one second to decide whether to tell the user they are
			// waiting. The real acquisition is the lock statement below, which blocks
			// indefinitely.
			if (Monitor.TryEnter(s_g5Lock, new TimeSpan(0, 0, 1)))
			{
				try
				{
				}
				finally
				{
					Monitor.Exit(s_g5Lock);
				}
			}
			else
			{
				UpdateStatus("Waiting for resources. This process may take several minutes.");
			}

			lock (s_g5Lock)
			{
				try
				{
					// Every blocking read and write below ends in a TimeoutException after 4
					// seconds, which drives the retry in the catch.
					ReadTimeout = 4000;
					WriteTimeout = 4000;
					OpenPort(50);
					Thread.Sleep(30);//delay to open port then get prompt ready response
					// The loop gives up once attempt reaches 3. A boot code version found on an
					// earlier pass is passed back in so that the boot banner is not awaited again.
					int attempt = 1;
					bool hasBootCodeVersion = false;
					while (!IsPromptReady(hasBootCodeVersion, Constants.MAX_RETRIES, ref attempt, ref bootCodeVersion))//while not ready
					{
						Thread.Sleep(30);
						if (attempt >= Constants.MAX_RETRIES)
						{
							reply = null;
							return;
						}

						if (!string.IsNullOrEmpty(bootCodeVersion))
						{
							hasBootCodeVersion = true;
						}
						attempt++;
					}

					// Drops prompt and banner bytes left over from IsPromptReady so they do not
					// end up at the front of the reply.
					DiscardInBuffer();
					// Characters are written one at a time and cast straight to bytes, so only
					// single-byte ASCII commands are sent intact.
					foreach (char ch in command)
					{
						b[0] = (byte)ch;
						fromWhere = Constants.GOES_WRITE_FAILED;
						Write(b, 0, 1);
					}

					Thread.Sleep(100);
					fromWhere = Constants.GOES_SEND_FAILED;
					Write(cr, 0, cr.Length);
					try
					{
						Thread.CurrentThread.Priority = ThreadPriority.Highest;
						char c;
						do
						{
							fromWhere = Constants.GOES_NO_REPLY;
							// Reads until the '>' prompt, so the reply includes the echoed
							// command. GetDeviceInformation relies on that when it tests
							// StartsWith("VER").
							c = (char)ReadByte();
							sbReply.Append(c);
						}
						while (c != '>');
					}
					finally
					{
						Thread.CurrentThread.Priority = ThreadPriority.Normal;
					}

					reply = sbReply.ToString().Trim('\n', '\r', '>', ' ');
					_isNoError = true;
				}
				catch (TimeoutException)
				{
					// Retries are recursive calls on the same thread. The monitor is re-entrant,
					// so the nested lock succeeds, and a command gets 3 tries in all (retry 0, 1
					// and 2).
					if (retry < 2)
					{
						SendCommand(command, retry + 1, out reply, out bootCodeVersion);
						return;
					}

					if (_isNoError)
					{
						// For the error text, only the part of the command before '=' is kept, so
						// an assignment command is named without its value. For example, "ID=42"
						// gives "ID".
						int pos = command.Length;
						string commandName = "";
						if (!string.IsNullOrEmpty(command))
						{
							pos = command.IndexOf('=');
							commandName = command.Substring(0, pos < 1 ? command.Length : pos);
						}
						AddError("G5 command " + commandName + " timeout: " + fromWhere);
						_isNoError = false;
					}

					reply = null;
				}
				catch (Exception)
				{
					if (_isNoError)
					{
						AddError(Constants.ACCESS_CLOSED_PORT_FAILED);
						_isNoError = false;
					}
					reply = null;
				}
				finally
				{
					// Runs on every path, including after a nested retry, so the port is closed
					// again once the outermost call returns.
					ClosePort(1);
				}
			}
		}
		#endregion



		#region Private methods

		/// <summary>
		/// Static, so every G5Port instance shares it, and commands to different G5 ports run one
		/// at a time.
		/// </summary>
		private static readonly object s_g5Lock = new object();
		/// <summary>
		/// Determines whether prompt ready.
		/// </summary>
		/// <param name="hasBootCodeVersion"></param>
		/// <param name="maxRetries"></param>
		/// <param name="attempt"></param>
		/// <param name="bootCodeVersion"></param>
		/// <returns>
		/// 	<c>true</c> if ready; otherwise, <c>false</c>.
		/// </returns>
		private bool IsPromptReady(bool hasBootCodeVersion, int maxRetries, ref int attempt, ref string bootCodeVersion)
		{
			string reply = string.Empty;
			byte[] cr = Encoding.ASCII.GetBytes("\r");

			lock (s_g5Lock)
			{
				try
				{
					DateTime timeout = DateTime.Now.AddSeconds(Constants.MAX_WAIT_FOR_WAKEUP_TIME_SEC);
					while (!hasBootCodeVersion)
					{
						try
						{
							Thread.CurrentThread.Priority = ThreadPriority.Highest;
							do
							{
								// Keeps reading until "boot code version: " has appeared and a
								// CRLF follows it, so the version text is complete before it is
								// parsed. A read timeout lands in the empty catch, and the outer
								// loop re-checks the deadline.
								reply += (char)ReadByte();
							}
							while (!reply.Contains(Constants.BOOT_CODE_VERSION_STR) || !reply.Substring(reply.IndexOf(Constants.BOOT_CODE_VERSION_STR)).Contains("\r\n"));

							Thread.CurrentThread.Priority = ThreadPriority.Normal;

							bootCodeVersion = ParseReplyForBootCodeVersion(reply);
							if (!string.IsNullOrEmpty(bootCodeVersion))
							{
								hasBootCodeVersion = true;
								UpdateStatus(Constants.GOES_RUNNING + bootCodeVersion);
								// Reset after the banner is found, so later error messages number
								// the prompt attempts from 1.
								attempt = 1;
							}
							else
							{
								AddError(Constants.GOES_NO_BOOTLOADER + "Attempt " + attempt + " of " + maxRetries);
								return false;
							}
							break;
						}
						catch { }

						if (DateTime.Now >= timeout)
						{
							AddError(Constants.GOES_NO_BOOTLOADER + "Attempt " + attempt + " of " + maxRetries);
							return false;
						}
					}

					// A carriage return is sent each time round to draw a fresh '>' prompt.
					// Buffers are cleared first so that no stale '>' is taken as the answer.
					do
					{
						DiscardInBuffer();
						DiscardOutBuffer();
						Write(cr, 0, cr.Length);
						try
						{
							Thread.CurrentThread.Priority = ThreadPriority.Highest;
							char c;
							do
							{
								c = (char)ReadByte();
							} while (c != '>');

							Thread.CurrentThread.Priority = ThreadPriority.Normal;

							return true;
						}
						catch { }
					} while (!(DateTime.Now >= timeout));

					AddError(Constants.GOES_NOT_RUNNING + "Attempt " + attempt + " of " + maxRetries);
				}
				catch (Exception)
				{
					AddError(Constants.GOES_NOT_RUNNING + "Attempt " + attempt + " of " + maxRetries);
				}
				finally
				{
					Thread.CurrentThread.Priority = ThreadPriority.Normal;
				}
			}
			return false;
		}

		/// <summary>
		/// Parses the boot code version from the serial reply stream
		/// </summary>
		/// <param name="reply"></param>
		/// <returns>The boot code version or an empty string if it was not acquired</returns>
		private static string ParseReplyForBootCodeVersion(string reply)
		{
			// The text is lowercased before searching, so the marker is found in any case and the
			// returned version is always lowercase.
			reply = reply.ToLower();
			int pos = reply.IndexOf(Constants.BOOT_CODE_VERSION_STR);
			if (pos != -1)
			{
				// Takes exactly 3 characters after the marker. The read loop has already
				// guaranteed that a CRLF follows, which bounds what is available.
				return reply.Substring(pos + Constants.BOOT_CODE_VERSION_STR.Length, 3);
			}
			return string.Empty;
		}

		/// <summary>
		/// Cleans the reply.
		/// </summary>
		/// <param name="s">The s.</param>
		/// <returns></returns>
		private static string CleanReply(string s)
		{
			if (s == null) { return ""; }
			// Newlines become '~' so that the reply fits on one error line, cut to 300 characters.
			string reply = s.Replace("\r", "").Replace("\n", "~").Trim();
			return reply.Length > 300 ? reply.Substring(0, 300) : reply;
		}
		#endregion

	}
}
