/*
 * Runs the byte-level firmware exchange over one serial Port. Outgoing messages are serialized,
 * optionally followed by a 16-bit checksum, and written in blocks. Incoming packets are rebuilt
 * from a command byte, a two-byte length, the payload and, when enabled, a checksum. Reading is
 * event-driven: the port's DataReceived handler sets an AutoResetEvent, and IsDataReady waits on
 * it in short slices while comparing BytesToRead against a deadline. A receive takes two calls:
 * WasCommandReceived or WasStartUploadCommandReceived consumes the command byte, then
 * ReceiveMessage, given that kind, reads the rest and parses it.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Messages;
using DeviceFirmwareUpdaterPC.Proxy;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Device.Physical
{
    public class Protocol: IDisposable
    {

        #region Constructor, Destructor

        /// <summary>
        /// Throws ArgumentException on a null port. The ManagerProperties for portNum are fetched
        /// once and kept, so every later checksum and device-type check in this class reads that
        /// one object.
        /// </summary>
        public Protocol(Port serialPort, int portNum)
        {
            if (serialPort == null)
            {
                throw new ArgumentException();
            }

            _serialPort = serialPort;
            _managerProperties = Manager.Instance.GetProperties(portNum);
            _portNum = portNum;
            SetPortReadParams();
            SetPortWriteParams();

            _serialPort.DataReceived += DataReceivedHandler;
        }

        // Do not make this destructor virtual.
        ~Protocol()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion Constructor, Destructor

        #region Public Methods

        public void Start(int portOffWaitTimeMs)
        {
            _serialPort.OpenPort(portOffWaitTimeMs);
        }

        public void SendOutgoingReply(IFirmwareMessage message)
        {
            byte[] byteChecksum;
            // ConvertCommand throws PacketFormatException when the serialized message is shorter
            // than three bytes. It returns checksum bytes only when checksum is enabled for this
            // port number. Example: payload 3A 01 00 sums to 0x3B and is followed by 3B 00 on a
            // little-endian host.
            var byteData = PacketFormat.ConvertCommand(new PacketFormat(message.Serialize()), out byteChecksum, _portNum);
            
            if (byteData != null)
            {
                SendMessage(byteData);

                // The checksum goes out as a second write right after the payload, so the device
                // receives the payload bytes and then the two checksum bytes.
                if (byteChecksum != null && byteChecksum.Length > 0)
                {
                    SendMessage(byteChecksum);
                }
            }
        }

        /// <summary>
        /// Must follow a successful WasCommandReceived whose kind is passed in, because that call
        /// has already consumed the command byte from the port.
        /// </summary>
        public IFirmwareMessage ReceiveMessage(CommandKind receivedCommand, ManagerProperties managerProperties)
        {
            byte[] receiveMessage;
            ReceiveMessage(receivedCommand, out receiveMessage);
            PacketFormat packet;
            // ConvertCommand treats the last two bytes as the checksum and everything before them
            // as payload. The parser therefore gets the command byte and the length bytes together
            // with the data.
            PacketFormat.ConvertCommand(receiveMessage, out packet);

            return FirmwareMessageParser.ParseCommand(packet.Payload, managerProperties);
        }

        #endregion

        #region FileDump Message Protocol Support

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Ignore line status events.
            Port port = (Port)sender;
            // The AutoResetEvent stays signaled until one WaitOne in IsDataReady consumes it. A
            // signal raised while no read is waiting wakes the next wait at once, and that wait
            // then simply rechecks BytesToRead.
            if(port.BytesToRead > 0)
                _dataIsReadyEvent.Set();
        }

        /// <summary>
        /// Returns true if the desired number of bytes is available in the serial input.
        /// </summary>
        /// <param name="bytesToRead">Buffer/array size of data to read</param>
        private bool AreNBytesAvailable(int bytesToRead)
        {
            if (_serialPort.BytesToRead < bytesToRead)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true once at least bytesToRead bytes are buffered, or false after timeMs.
        /// BytesToRead is rechecked after every slice, signaled or not, so data that arrives
        /// without a new signal is still noticed. With timeMs 0 the slice is 0 ms and one pass
        /// decides. With -1, Math.Min gives -1, so each WaitOne blocks until a signal and there is
        /// no deadline.
        /// </summary>
        private bool IsDataReady(int bytesToRead, int timeMs)
        {
            const int pollIntervalMs = 100;
            int signalToReadWaitCounterMs = Math.Min(pollIntervalMs, timeMs);

       
            if (AreNBytesAvailable(bytesToRead))
            {
                return true; // Enough data in the serial input
            }

            bool retVal;
            var dtPerfomanceTimerStart = new TimeSpan(DateTime.Now.Ticks);

            while (true) // Process WaitOne INFINITELY until IsDataReady or signalToReadWaitCounter
            {
                var isSignaled = _dataIsReadyEvent.WaitOne(signalToReadWaitCounterMs, false);
                if (isSignaled)
                {
                    if (AreNBytesAvailable(bytesToRead))
                    {
                        retVal = true;
                        break;
                    } // else Keep waiting for enough data to arrive. Timer keeps running until we reach requested timeout.
                }
                else
                {
                    if (AreNBytesAvailable(bytesToRead))
                    {
                        retVal = true; // Enough data in the serial input
                        break;
                    }     
                }

                // The deadline is checked only after a slice, so the wait can overrun by up to one
                // slice. Example: timeMs 250 gives three 100 ms slices and returns false near 300
                // ms.
                if (-1 != timeMs)
                {
                    var dtPerfomanceTimerStop = new TimeSpan(DateTime.Now.Ticks);
                    if (dtPerfomanceTimerStop.Subtract(dtPerfomanceTimerStart).TotalMilliseconds >= timeMs)
                    {
                        retVal = false; // Only process until total delay in milliseconds has completed (optimized).
                        break;
                    }

                }
                // Not enough bytes and not reached timeout - continue WaitOne() processing until reached Serial Timeout
            } // While

            return retVal;
        }

        /// <summary>
        /// Fills the whole array or throws FirmwareTimeoutException. Each pass waits up to
        /// _readBlockTimeout for all remaining bytes before calling Read. If Read returns fewer,
        /// the loop waits again for the smaller remainder. The exception's Expected value is the
        /// count still missing, not the array length.
        /// </summary>
        private void ReadData(byte[] data)
        {
            int bytesToRead = data.Length;
            int offset = 0;

            do
            {
                _serialPort.ReadTimeout = _readBlockTimeout;
                if (IsDataReady(bytesToRead, _readBlockTimeout))
                {
                    int bytesRead = _serialPort.Read(data, offset, bytesToRead);
                    bytesToRead -= bytesRead;
                    offset += bytesRead;
                }
                else
                {
                    throw new FirmwareTimeoutException(string.Format("ReadData() timedout: Expected={0}, Received={1}, read timeout={2}",
                        bytesToRead, _serialPort.BytesToRead, _serialPort.ReadTimeout));
                }

            } while (bytesToRead > 0);
        }

        /// <summary>
        /// Used for command bytes and for SDI echoes. A byte missing after timeoutMs raises
        /// FirmwareTimeoutException, which WasCommandReceived catches but WriteData lets propagate.
        /// </summary>
        private byte ReadByte(int timeoutMs)
        {
            if (IsDataReady(1, timeoutMs))
            {
                return (byte)_serialPort.ReadByte();
            }

            throw new FirmwareTimeoutException("ReadByte: failed; data not ready");
        }

        /// <summary>
        /// Writes in chunks of _writeBlockSize; for example, 2500 bytes with a 1024-byte block go
        /// out as 1024, 1024 and 452. For SDI each chunk's echo is read back, 100 ms per byte,
        /// before the next chunk. This keeps echoed bytes out of the input the command reader
        /// scans, and a missing echo throws out of the send.
        /// </summary>
        private void WriteData(byte[] data)
        {
            int bytesToWrite = data.Length;
            int byteOffset = 0;

            do
            {
                int currentWrite = bytesToWrite > _writeBlockSize
                                               ? _writeBlockSize
                                               : bytesToWrite;
                bytesToWrite -= currentWrite;
                _serialPort.Write(data, byteOffset, currentWrite);

                if (_managerProperties.SelectedDeviceType == DeviceType.SDI)
                {
                    // SDI has echo coming back on the RS485 interface
                    // we need to read it and do nothing with it
                    for (var i = 0; i < currentWrite; i++)
                        ReadByte(100);
                }

                byteOffset += currentWrite;
            } while (bytesToWrite > 0);
        }

        /// <summary>
        /// The read block is half the driver's read buffer, clamped to 1..4096 bytes. Its transfer
        /// time is raised to MIN_READ_BLOCK_TIMEOUT if below it and is otherwise doubled. Example:
        /// a 4096-byte buffer at 9600 baud gives 2048 bytes and 10*2048*1000/9600 = 2133 ms,
        /// doubled to 4266 ms.
        /// </summary>
        private void SetPortReadParams()
        {
            _readBlockSize = _serialPort.ReadBufferSize >> 1;
            if (_readBlockSize == 0)
            {
                _readBlockSize = 1;
            }
            else if (c_maxReadWriteBlockSize < _readBlockSize)
            {
                _readBlockSize = c_maxReadWriteBlockSize;
            }

            // Add a bit more time for a read operation (double the time for overhead),
            // with at least 1 sec: Time = 1/(BaudRate/(10*BytesToRead))
            _readBlockTimeout = CalculateTransferTime(_readBlockSize);
            if (_readBlockTimeout < Constants.MIN_READ_BLOCK_TIMEOUT)
            {
                _readBlockTimeout = Constants.MIN_READ_BLOCK_TIMEOUT;
            }
            else
            {
                _readBlockTimeout = _readBlockTimeout * 2;
            }
            _serialPort.ReadTimeout = _readBlockTimeout; // Read small block size first
        }

        /// <summary>
        /// Uses the same halving and clamping for writes, then adds 1000 ms to the transfer time.
        /// Example: a 2048-byte buffer at 115200 baud gives 1024 bytes and 10*1024*1000/115200 = 88
        /// ms, so WriteTimeout is 1088 ms.
        /// </summary>
        private void SetPortWriteParams()
        {
            int blockSize = _serialPort.WriteBufferSize >> 1;
            if (blockSize == 0)
            {
                blockSize = 1;
            }
            else if (c_maxReadWriteBlockSize < blockSize)
            {
                blockSize = c_maxReadWriteBlockSize;
            }
			
            _writeBlockSize = blockSize;

            // Add a bit more time for a write operation (1 sec for OS 'overhead')
            _writeBlockTimeout = CalculateTransferTime(_writeBlockSize);
            _writeBlockTimeout = _writeBlockTimeout + 1000;

            _serialPort.WriteTimeout = _writeBlockTimeout;
        }

        /// <summary>
        /// Counts ten bits per byte and returns whole milliseconds, so results under 1 ms truncate
        /// to 0. BaudRate must be non-zero. With the 4096 cap the product is at most 40,960,000,
        /// which fits in an int.
        /// </summary>
        private int CalculateTransferTime(int bytesToReadWrite)
        {
            // One start bit and one stop bit are used for each character (data byte).
            // Time = 1 s / (baud rate / (10 bits * bytes to be read/written)
            // The multiplication comes before the division so integer arithmetic keeps precision.
            return 10 * bytesToReadWrite * 1000 / _serialPort.BaudRate;
        }

#endregion Protocol Support

        #region Dispose Methods


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both Dispose and the finalizer end here. Only the Dispose path unhooks DataReceived and
        /// closes the port, and _isDisposed turns repeat calls into no-ops.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_isDisposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                   
                    // Dispose managed resources.
                    if (_serialPort != null)
                    {
                        _serialPort.DataReceived -= DataReceivedHandler;
                        _serialPort.ClosePort(1);
                    }

                }              
            }
           _isDisposed = true;
        }

        #endregion Dispose Methods

        #region Read/Write Packets

        private byte[] ReadData(int size)
        {
            var data = new byte[size];
            ReadData(data);
            return data;
        }

        private ushort ReadChecksum()
        {
            return ReadU16();
        }

        /// <summary>
        /// Assumes the command byte was already consumed. It reads two length bytes, that many
        /// payload bytes and, if checksum is on, two checksum bytes. It rebuilds the packet with
        /// the command at index 0, length low and high at 1 and 2, then the payload after the
        /// header and the checksum in the trailing slot.
        /// </summary>
        private void ReadPacket(CommandKind receivedCommand, out byte[] packet)
        {
            var byteCommand = (byte)receivedCommand;

            var dataLength = ReadData(2);
            var byteLow = dataLength[0];
            var byteHigh = dataLength[1];   

            byte[] payload;
            ushort length = MiscUtils.GetWord(byteLow, byteHigh);
            if (length > 0)
            {
                payload = new byte[length];
                ReadData(payload);

            }
            else
            {
                payload = null;
                // An empty reply before programming starts turns checksum off in this port's
                // properties, so this read and later ones skip the checksum. Once
                // HasProgrammingStarted is true, an empty reply leaves the setting alone.
                if (!_managerProperties.HasProgrammingStarted)
                {
                    _managerProperties.Checksum = ChecksumState.Disabled;                   
                }
            }

            // The checksum slot is always allocated; with checksum off it stays zero.
            packet = new byte[Constants.FIRMWARE_MESSAGE_HEADER_LENGTH + length + Constants.CHECKSUM_FIELD_SIZE];
            int totalLengthBytes = Constants.FIRMWARE_MESSAGE_HEADER_LENGTH;
            packet[0] = byteCommand;
            packet[1] = byteLow;
            packet[2] = byteHigh;
            if (payload != null)
            {
                Array.Copy(payload, 0, packet, totalLengthBytes, payload.Length);
                totalLengthBytes += payload.Length;
            }

            if (_managerProperties.Checksum == ChecksumState.Enabled)
            {
                ushort usChecksum = ReadChecksum();
                // CompareChecksum sums every byte of packet, so the checksum covers command,
                // length and payload, and the still-zero slot adds nothing. Example: ':' (0x3A),
                // 01 00 and payload 05 sum to 0x40. A mismatch throws a plain Exception.
                if (!PacketFormat.CompareChecksum(packet, usChecksum))
                {
                    throw new Exception("The checksum of the received packet not correct!");
                }
                var byteChecksum = BitConverter.GetBytes(usChecksum);
                Array.Copy(byteChecksum, 0, packet, totalLengthBytes, byteChecksum.Length);
            }
         }

        private void SendPacket(byte[] bytePacket)
        {
            WriteData(bytePacket);
        }

        /// <summary>
        /// Reached from SendMessage, whose object-typed argument selects this overload; anything
        /// other than a byte array is rejected.
        /// </summary>
        private void SendPacket(object packet)
        {
            var byteArray = packet as byte[];
            if(byteArray == null)
                throw new ArgumentException("SendPacket:packet is null or not byte[]");

            SendPacket(byteArray);
        }

        private void ReceiveMessage(CommandKind receivedCommand, out byte[] request)
        {
            ReadPacket(receivedCommand, out request);
        }

        private void SendMessage(object request)
        {
            if (request == null)
            {
                throw new ArgumentException("SendRequest:request");
            }

            SendPacket(request);
        }        
        #endregion

        #region Extended Protocol Methods

        /// <summary>
        /// Waits for either start-upload byte; other bytes read meanwhile are consumed and dropped.
        /// </summary>
        public bool WasStartUploadCommandReceived(int totalTimeoutMs, int commandTimeoutMs,
                                                  out CommandKind receivedCommand)
        {
            return WasCommandReceived(_uploadCommands, totalTimeoutMs, commandTimeoutMs, out receivedCommand);
        }


        public bool WasCommandReceived(int totalTimeoutMs, int commandTimeoutMs, out CommandKind receivedCommand)
        {
            return WasCommandReceived(_commands, totalTimeoutMs, commandTimeoutMs, out receivedCommand);
        }


        /// <summary>
        /// Repeats single-byte attempts of up to commandTimeoutMs each until a listed command
        /// arrives or totalTimeoutMs passes. The do-while makes at least one attempt even when the
        /// total is 0. Non-matching bytes return at once, so line noise can use many attempts, each
        /// discarding a byte.
        /// </summary>
        private bool WasCommandReceived(CommandKind[] commands, int totalTimeoutMs, int commandTimeoutMs, out CommandKind receivedCommand)
        {
            var totalTimer = DateTime.Now;
            do
            {
                if(WasCommandReceived(commandTimeoutMs, commands, out receivedCommand))
                    return true;

            } while (!IsExpired(totalTimer, totalTimeoutMs));

            return false;
        }

        private static bool IsExpired(DateTime time, int timeoutMs)
        {
            if((DateTime.Now - time).TotalMilliseconds >= timeoutMs)
                return true;

            return false;
        }

        /// <summary>
        /// Helper method. Reads one byte within the given timeout in milliseconds
        /// and checks whether it is one of the expected commands.
        /// Do not make this method public or virtual.
        /// </summary>
        /// <param name="timeoutMs">The timeout ms.</param>
        /// <param name="commands">The commands.</param>
        /// <param name="receivedCommand">The received command.</param>
        /// <returns>
        /// true/false if command is received.
        /// </returns>
        /// <exception cref="System.ArgumentException">WasCommandReceived: expectedCommands</exception>
        private bool WasCommandReceived(int timeoutMs, CommandKind[] commands, out CommandKind receivedCommand)
        {
            // A null or empty list is a caller error and throws rather than returning false.
            if (commands == null || commands.Length == 0)
            {
                throw new ArgumentException("WasCommandReceived: expectedCommands");
            }

            // On failure receivedCommand stays 0, which matches no CommandKind member.
            receivedCommand = 0;

            // Only timeouts become false; other exceptions from the port propagate to the caller.
            try
            {
                var readByte = ReadByte(timeoutMs);

                // A byte whose value is not listed is still consumed from the input.
                if (Array.IndexOf(commands, (CommandKind)readByte) > -1)
                {
                    receivedCommand = (CommandKind)readByte;
                    return true;
                }

            }
            catch (FirmwareTimeoutException)
            {
            }

            return false;
        }

        private ushort ReadU16()
        {
            var data = new byte[2];
            ReadData(data);
            // BitConverter uses the host's byte order, so on little-endian machines the first byte
            // received is the low byte.
            return BitConverter.ToUInt16(data, 0);
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Set by DataReceivedHandler and waited on by IsDataReady; auto-reset, so each signal
        /// releases a single wait.
        /// </summary>
        private readonly AutoResetEvent _dataIsReadyEvent = new AutoResetEvent(false);

        private readonly Port _serialPort;
        private readonly ManagerProperties _managerProperties;

        private int _portNum;

        /// <summary>
        /// Set once by SetPortReadParams and SetPortWriteParams; timeouts are in milliseconds.
        /// </summary>
        private int _readBlockSize;
        private int _readBlockTimeout;

        private int _writeBlockSize;
        private int _writeBlockTimeout;

        /// <summary>
        /// Bytes accepted by WasStartUploadCommandReceived.
        /// </summary>
        private readonly CommandKind[] _uploadCommands = { CommandKind.StartUpload, CommandKind.StartUploadSdi };
        /// <summary>
        /// Bytes accepted by the public WasCommandReceived. LastProgramData, FrameAck and the
        /// start-upload kinds are not accepted.
        /// </summary>
        private readonly CommandKind[] _commands =
            {
                CommandKind.MoreProgramData,
                CommandKind.ProgramDataOk,
                CommandKind.IdentifyFlashOk,
                CommandKind.DeviceInfo,
                CommandKind.BootPassword,
                CommandKind.ProgramDataError,
                CommandKind.ProgramDataVerifyError,
                CommandKind.ProgramDataChecksumError,
                CommandKind.ProgramDataRetry,
                CommandKind.ProgramDataAddressError,
                CommandKind.IdentifyFlashError,
                CommandKind.Unknown,
                CommandKind.Terminate
            };

        #endregion Private Fields

        #region Private Constants
        /// <summary>
        /// Caps both block sizes, which bounds chunk length and the transfer-time arithmetic.
        /// </summary>
        private const int c_maxReadWriteBlockSize = 4096;
        private bool _isDisposed;
        #endregion Private Constants
    }
}
