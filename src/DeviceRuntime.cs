/*
 * Drives one port's side of a firmware upload, answering each command the device sends with a
 * reply built from the firmware file and the shared per-port upload properties. Start wraps the
 * device in a proxy and registers the command handlers. Every handler re-reads the properties from
 * Manager.Instance for this port, updates state, progress and result fields there, and returns a
 * reply or null. A start command prepares the address logic, and more-data and retry commands then
 * stream the file in chunks through ProcProgram. PreprocProgramReq advances the address and size
 * for each chunk, and PreprocRetryReq rewinds the file for a resend. An unknown command rolls the
 * address back to a restart boundary and enters the reprogramming state, which the next start
 * command resumes.
 */
using System;
using DeviceFirmwareUpdaterPC.Device;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Messages;
using DeviceFirmwareUpdaterPC.Messages.Command;
using DeviceFirmwareUpdaterPC.Messages.Record;
using DeviceFirmwareUpdaterPC.Messages.Reply;
using DeviceFirmwareUpdaterPC.Proxy;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC
{
    /// <summary>
    /// Keeps no upload progress of its own beyond the port number and a cached reference; all
    /// progress lives in the properties the manager holds for the port.
    /// </summary>
    public class DeviceRuntime
    {
        /// <summary>
        /// Key used on every Manager.Instance.GetProperties call, tying this runtime to one port's
        /// properties.
        /// </summary>
        private readonly int _portNum;

        /// <summary>
        /// Cached reference, refreshed at the top of most handlers and helpers so later reads act
        /// on what the manager currently holds for the port.
        /// </summary>
        private ManagerProperties _managerProperties;

        public DeviceRuntime(int portNum)
        {
            _portNum = portNum;
            // Fetched here so the field is set before Start runs; Start fetches it again.
            _managerProperties = Manager.Instance.GetProperties(_portNum);
        }

        /// <summary>
        /// Set by Start and cleared by Stop; no handler reads it.
        /// </summary>
        private DeviceProxy DeviceProxy { get; set; }

        public void Start(ILoggerDevice device)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            DeviceProxy = new DeviceProxy(device);
            // Handlers are passed as method groups, so each stays bound to this instance and its
            // port.
            DeviceProxy.SetMessageHandlers(OnStartUploadCommand, OnDeviceInfoCommand, OnBootPasswordCommand,
                OnIdentifyFlashOkCommand, OnUnknownCommand, OnProgramDataRetryCommand,
                OnTerminateCommand, OnProgramDataMoreCommand, OnProgramDataOkCommand, OnErrorCommand);
        }

        public void Stop()
        {
            // Only drops the proxy reference; the shared properties keep whatever state the upload
            // reached.
            DeviceProxy = null;
        }

        private IFirmwareReply OnStartUploadCommand(IFirmwareCommand command)
        {
            // Both start variants reach this handler; any other command type throws instead of
            // producing an error reply.
            if (!(command is StartUploadCommand || command is StartUploadSdiCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            _managerProperties = Manager.Instance.GetProperties(_portNum);
            // The start time is recorded for each start command, including the restart after
            // reprogramming. The progress counter is reset except on that restart, where it was
            // set from the restart address.
            if (_managerProperties.CurState != UploadState.Reprogramming)
            {
                _managerProperties.ProgControl.SentProgDataSize = 0;
            }
            _managerProperties.ProgrammingStartTime = DateTime.Now;

            // Each variant carries its own Record property, so the cast is chosen by the same type
            // test used above.
            var record = (command is StartUploadCommand) ? ((StartUploadCommand) command).Record : ((StartUploadSdiCommand) command).Record;
            // A command without a record skips both checks and leaves FromBootCodeVersion
            // unchanged.
            if (record != null)
            {
                // The identifier is compared as a string here, while OnDeviceInfoCommand and
                // OnBootPasswordCommand compare the numeric id with SelectedDeviceType.
                if (record.DeviceIdStr != _managerProperties.SelectedDeviceIdStr)
                {
                    return ProcErrorCommand("Failed to start upload. Device Ids do not match! Expected " +
                                            _managerProperties.SelectedDeviceIdStr +
                                            ", received " + record.DeviceIdStr,
                        UploadResult.Failed, UploadResultCode.IncompatibleType);
                }

                // Only version 5 with revision 5 is refused, and it is refused with
                // UnsupportedBootstrap and IncompatibleBootstrapVersion rather than the plain
                // Failed result; a record for 5.4 or 6.5 passes.
                if (record.BootCodeVersion.Version == 5 && record.BootCodeVersion.Revision == 5)
                {
                    return
                        ProcErrorCommand(
                            "Cannot update devices with bootstrap version " + record.BootCodeVersion +
                            ". Please contact GARRERIA at 1.800.555.0100 for support.",
                            UploadResult.UnsupportedBootstrap, UploadResultCode.IncompatibleBootstrapVersion);
                }

                // Stored only after both checks pass, so a refused device leaves the previous
                // value in place.
                _managerProperties.FromBootCodeVersion = record.BootCodeVersion.ToString();
            }

            _managerProperties.HasProgrammingStarted = true;
            // Makes the first PreprocProgramReq after the start keep CurProgAddr instead of
            // advancing it by a chunk size.
            _managerProperties.ProgControl.IsStartOfSegment = true;
            // This is where a restart set up by OnUnknownCommand returns to normal programming.
            if (_managerProperties.CurState == UploadState.Reprogramming)
            {
                _managerProperties.CurState = UploadState.Programming;
            }

            // SDI devices get a reply without an address because each SDI data packet carries its
            // own. Other devices are told CurProgAddr, which after a restart is the boundary
            // chosen by CalcReprogStartAddress.
            return _managerProperties.SelectedDeviceType == DeviceType.SDI ? (IFirmwareReply)new StartUploadSdiReply() : new StartUploadReply(command, _managerProperties.ProgControl.CurProgAddr);
        }

        private IFirmwareReply OnUnknownCommand(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);

            if (!(command is UnknownCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            IFirmwareReply reply = null;
            // On success CurProgAddr is overwritten in place with the restart boundary; on failure
            // it keeps the address already reached.
            if (!CalcReprogStartAddress(_managerProperties.ProgControl.StartProgAddr,
                _managerProperties.ProgControl.CurProgAddr, ref _managerProperties.ProgControl.CurProgAddr))
            {
                reply = ProcErrorCommand("calculating reprogramming start address");
            }
            else
            {
                // The restart boundary minus the start is how much of the file counts as already
                // sent. For a start of 0x01000000 and a current address of 0x01005000, the
                // boundary is 0x01001000, so 0x1000 bytes count as sent.
                _managerProperties.ProgControl.SentProgDataSize = _managerProperties.ProgControl.CurProgAddr -
                                                                  _managerProperties.ProgControl.StartProgAddr;
                // The file offset adds four to the sent size, so the example above seeks to
                // 0x1004; any other position reported by the seek ends the upload as an error.
                if (
                    FileUtils.FileSeek(_managerProperties.BinFileHandle, 4 + (int) _managerProperties.ProgControl.SentProgDataSize,
                        System.IO.SeekOrigin.Begin) !=
                    (4 + _managerProperties.ProgControl.SentProgDataSize))
                {
                    reply = ProcErrorCommand("setting file pointer");
                }
                else
                {
                    // The reply stays null on this path too; the state waits for the next start
                    // command, which sees Reprogramming and switches back to Programming.
                    _managerProperties.CurState = UploadState.Reprogramming;
                    _managerProperties.HasProgrammingStarted = false;
                    // Until that start command arrives, the result reads Terminated and
                    // HasProgrammingStarted reads false.
                    _managerProperties.UploadResult = UploadResult.Terminated;
                }
            }

            return reply;
        }

        private IFirmwareReply OnProgramDataMoreCommand(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            if (!(command is ProgramDataMoreCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            // ProcProgram chooses its path from the command's Kind, not from which handler called
            // it.
            return ProcProgram(command);
        }

        private IFirmwareReply OnProgramDataOkCommand(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            if (!(command is ProgramDataOkCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            // The counter is bumped once per completed upload. A value that lands on uint.MaxValue
            // or 0x5A5A5A5A is bumped again, so 0x5A5A5A59 becomes 0x5A5A5A5B.
            _managerProperties.ProgControl.ProgFlag++;
            if ((_managerProperties.ProgControl.ProgFlag == uint.MaxValue) ||
                (_managerProperties.ProgControl.ProgFlag == 0x5A5A5A5A))
            {
                _managerProperties.ProgControl.ProgFlag++;
            }
            // Unlike the error path, SentProgDataSize is left where the streaming loop left it.
            _managerProperties.CurState = UploadState.Idle;
            _managerProperties.HasProgrammingStarted = false;
            _managerProperties.UploadResult = UploadResult.Passed;
            return new ProgramDataOkReply();
        }

        /// <summary>
        /// Static because it reads no state; it only acknowledges the frame.
        /// </summary>
        private static IFirmwareReply OnIdentifyFlashOkCommand(IFirmwareCommand command)
        {
            if (!(command is IdentifyFlashOkCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            return new FrameAckReply();
        }

        private IFirmwareReply OnProgramDataRetryCommand(IFirmwareCommand command)
        {
            // No properties fetch here; ProcProgram does it before anything reads them.
            if (!(command is ProgramDataRetryCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            // Any Kind other than MoreProgramData sends ProcProgram through PreprocRetryReq, which
            // rereads the same chunk.
            return ProcProgram(command);
        }

        private IFirmwareReply OnErrorCommand(IFirmwareCommand command, string message)
        {
            // The command is ignored; the upload ends as Failed with no result code.
            return ProcErrorCommand(message);
        }

        private IFirmwareReply OnTerminateCommand(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            if (!(command is TerminateCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            // Sent size is set to the whole file, as on the error path, so progress reads complete
            // while the result says Terminated.
            _managerProperties.ProgControl.SentProgDataSize = _managerProperties.ProgControl.FileSizeB;
            _managerProperties.CurState = UploadState.Terminate;
            _managerProperties.UploadResult = UploadResult.Terminated;
            // No reply is returned for a terminate command.
            return null;
        }

        private IFirmwareReply OnDeviceInfoCommand(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);

            if (!(command is DeviceInfoCommand))
            {
                throw new FirmwareCommandException("Incorrect command");
            }

            // The cast cannot fail after the type test above.
            DeviceInfoRecord record = ((DeviceInfoCommand) command).Record;

            // The numeric device id is compared with the selected DeviceType's value; a mismatch
            // ends the upload as Failed and returns no reply.
            if (record.DeviceId != (int) _managerProperties.SelectedDeviceType)
            {
                return ProcErrorCommand("Failed to extract the device information. Device Ids do not match! Expected " +
                                        _managerProperties.SelectedDeviceType + ", received " + record.DeviceId);
            }

            return new DeviceInfoReply(command);
        }

        private IFirmwareReply OnBootPasswordCommand(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            IFirmwareReply reply;
            // No type test precedes this cast, so a command of another type raises
            // InvalidCastException rather than FirmwareCommandException.
            BootPasswordRecord record = ((BootPasswordCommand) command).Record;
            if (record.DeviceId != (int) _managerProperties.SelectedDeviceType)
            {
                reply = ProcErrorCommand("Failed to send bootloader password. Device Ids do not match! Expected " +
                                         _managerProperties.SelectedDeviceIdStr +
                                         ", received " + record.DeviceIdStr);
            }
            else
            {
                // The ASCII bytes of this string form the password sent back together with the
                // device type byte.
                byte[] password = System.Text.Encoding.ASCII.GetBytes("<BOOT_PASSWORD>");
                reply = new BootPasswordReply((byte) _managerProperties.SelectedDeviceType, password);
            }
            return reply;
        }

        /// <summary>
        /// Works out the address and size of the next chunk before ProcProgram reads it, returning
        /// false only when an SDI segment header cannot be read in full.
        /// </summary>
        private bool PreprocProgramReq()
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            var buf = new byte[4 + 4 + 2]; //start address + boundary address + length

            if (_managerProperties.SelectedDeviceType == DeviceType.SDI)
            {
                // The file is done when the last segment is reached and fully read; a zero chunk
                // size then tells ProcProgram to send the address alone as the last packet.
                if ((_managerProperties.ProgControl.CurSegmentNbr == _managerProperties.ProgControl.TotalSegmentNbr) &&
                    (_managerProperties.ProgControl.CurSegmentTotalSize <=
                     _managerProperties.ProgControl.CurSegmentReadSize))
                {
                    _managerProperties.ProgControl.CurProgDataSize = 0;
                    // SentProgDataSize is not advanced on this path.
                    _managerProperties.ProgControl.IsStartOfSegment = true;
                }
                else
                {
                    // Moving to a new segment reads its header: a four-byte big-endian address,
                    // then a four-byte big-endian length.
                    if (_managerProperties.ProgControl.CurSegmentTotalSize <= _managerProperties.ProgControl.CurSegmentReadSize)
                    {
                        _managerProperties.ProgControl.CurSegmentNbr++;
                        
                        var freadResult = FileUtils.FileRead(_managerProperties.BinFileHandle, ref buf, 0, 4);
                        // Header bytes count toward TotalReadSize even when the read comes up
                        // short.
                        _managerProperties.ProgControl.TotalReadSize += freadResult;
                        if (freadResult != 4)
                        {
                            return false;
                        }

                        _managerProperties.ProgControl.CurProgAddr = buf.ValueFromBytesInBigEndian(4);
                        // Marks the new address as already positioned, so the step below does not
                        // add the previous chunk size to it.
                        _managerProperties.ProgControl.IsStartOfSegment = true;

                        freadResult = FileUtils.FileRead(_managerProperties.BinFileHandle, ref buf, 0, 4);
                        _managerProperties.ProgControl.TotalReadSize += freadResult;
                        if (freadResult != 4)
                        {
                            return false;
                        }

                        _managerProperties.ProgControl.CurSegmentReadSize = 0;
                        _managerProperties.ProgControl.CurSegmentTotalSize = (int) buf.ValueFromBytesInBigEndian(4);
                    }
                    
                    // Within a segment the address moves on by the size of the chunk sent last,
                    // because CurProgDataSize still holds that size at this point.
                    if (!_managerProperties.ProgControl.IsStartOfSegment)
                    {
                        _managerProperties.ProgControl.CurProgAddr += _managerProperties.ProgControl.CurProgDataSize;
                    }
                    else
                    {
                        _managerProperties.ProgControl.IsStartOfSegment = false;
                    }

                    // The chunk is what remains of the segment, capped first at ushort.MaxValue
                    // and then at MaxProgDataSize. With 3000 bytes in the segment, 2048 already
                    // read and a limit of 1024, the chunk is 952 bytes.
                    _managerProperties.ProgControl.CurProgDataSize = (ushort) Math.Min(_managerProperties.ProgControl.CurSegmentTotalSize -
                                                                   _managerProperties.ProgControl.CurSegmentReadSize, ushort.MaxValue);
                    if (_managerProperties.ProgControl.CurProgDataSize > _managerProperties.ProgControl.MaxProgDataSize)
                    {
                        _managerProperties.ProgControl.CurProgDataSize = _managerProperties.ProgControl.MaxProgDataSize;
                    }

                    // Counts the chunk as sent before it is read from the file.
                    _managerProperties.ProgControl.SentProgDataSize += _managerProperties.ProgControl.CurProgDataSize;
                }
            }
            else
            {
                // Non-SDI files are one run of data with no segment headers; AirTalk uses
                // MaxProgDataSize and other types use GOES_MAX_PROG_DATA_SIZE, so the size comes
                // from settings, not from the file.
                _managerProperties.ProgControl.CurProgDataSize = (ushort) (_managerProperties.SelectedDeviceType == DeviceType.AirTalk
                    ? _managerProperties.ProgControl.MaxProgDataSize
                    : Constants.GOES_MAX_PROG_DATA_SIZE);

                // With a fixed size the address moves by one chunk per call; from 0x01004000 with
                // 256-byte chunks the next address is 0x01004100.
                if (!_managerProperties.ProgControl.IsStartOfSegment)
                {
                    _managerProperties.ProgControl.CurProgAddr += _managerProperties.ProgControl.CurProgDataSize;
                }
                else
                {
                    _managerProperties.ProgControl.IsStartOfSegment = false;
                }

                _managerProperties.ProgControl.SentProgDataSize += _managerProperties.ProgControl.CurProgDataSize;
            }

            return true;
        }

        /// <summary>
        /// Rewinds so the chunk just sent is read again. CurProgAddr, CurProgDataSize and
        /// SentProgDataSize are left unchanged, so the resend has the same address and size.
        /// </summary>
        private bool PreprocRetryReq()
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);

            // With nothing sent yet there is nothing to rewind. Otherwise the file moves back by
            // the bytes read last, and only a seek result of -1 counts as failure.
            if ((_managerProperties.ProgControl.SentProgDataSize > 0) &&
                FileUtils.FileSeek(_managerProperties.BinFileHandle, -1 * (_managerProperties.ProgControl.CurReadSize),
                    System.IO.SeekOrigin.Current) ==
                -1)
            {
                return false;
            }

            if (_managerProperties.SelectedDeviceType == DeviceType.SDI)
            {
                // The segment count cannot go below zero; if fewer bytes are recorded for the
                // segment than were read last, the retry fails.
                if (_managerProperties.ProgControl.CurSegmentReadSize < _managerProperties.ProgControl.CurReadSize)
                {
                    return false;
                }

                _managerProperties.ProgControl.CurSegmentReadSize -= _managerProperties.ProgControl.CurReadSize;
            }

            return true;
        }

        /// <summary>
        /// Builds one data reply: PreprocProgramReq or PreprocRetryReq first updates the address
        /// and size, then the bytes are read from the file's current position.
        /// </summary>
        private IFirmwareReply ProcProgram(IFirmwareCommand command)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            IFirmwareReply reply;
            // Sized one past MAX_PACKET_SIZE; the non-SDI path reads CurProgDataSize bytes into
            // it, and the SDI path replaces it.
            var buf = new byte[Convert.ToInt32(Constants.MAX_PACKET_SIZE) + 1];

            if (command.Kind == CommandKind.MoreProgramData)
            {
                if (!PreprocProgramReq())
                {
                    return ProcErrorCommand("pre-processing program request");
                }
            }
            else
            {
                if (!PreprocRetryReq())
                {
                    return ProcErrorCommand("pre-processing retry request");
                }
            }

            if (_managerProperties.SelectedDeviceType == DeviceType.SDI)
            {
                // The SDI payload starts with the chunk address as four big-endian bytes, followed
                // by the chunk data.
                buf = _managerProperties.ProgControl.CurProgAddr.ToBigEndianBytes(4);
                var bigEndianBufWithData = new byte[4 + _managerProperties.ProgControl.CurProgDataSize];
                Array.Copy(buf, 0, bigEndianBufWithData, 0, 4);
                // The data is placed after the address. The payload length stays 4 +
                // CurProgDataSize even if fewer bytes were read, and any unfilled bytes stay zero,
                // as in any new byte array.
                _managerProperties.ProgControl.CurReadSize = FileUtils.FileRead(_managerProperties.BinFileHandle, ref bigEndianBufWithData, 4,
                    _managerProperties.ProgControl.CurProgDataSize);
                _managerProperties.ProgControl.CurSegmentReadSize += _managerProperties.ProgControl.CurReadSize;
                // A zero chunk size, set when the last segment is fully read, makes this the last
                // packet, carrying only the address.
                reply = _managerProperties.ProgControl.CurProgDataSize == 0 ? 
                    (IFirmwareReply)new LastProgramDataReply(bigEndianBufWithData, bigEndianBufWithData.Length) : 
                    new MoreProgramDataReply(command, bigEndianBufWithData, bigEndianBufWithData.Length);
            }
            else
            {
                _managerProperties.ProgControl.CurReadSize = FileUtils.FileRead(_managerProperties.BinFileHandle, ref buf, 0,
                    _managerProperties.ProgControl.CurProgDataSize);
                // A short read is taken as the end of the file. If the file ends exactly on a
                // chunk boundary, the next call reads nothing and sends a chunk made entirely of
                // fill.
                if (_managerProperties.ProgControl.CurReadSize < _managerProperties.ProgControl.CurProgDataSize)
                {
                    for (ushort index = _managerProperties.ProgControl.CurReadSize;
                        index < _managerProperties.ProgControl.CurProgDataSize;
                        index++)
                    {
                        // The gap is filled with 0x5A up to the full chunk size; with 256-byte
                        // chunks and 100 bytes read, bytes 100 to 255 are set.
                        buf[index] = 0x5A;
                    }
                    reply = new LastProgramDataReply(buf, _managerProperties.ProgControl.CurProgDataSize);
                }
                else
                {
                    // A full read leaves the upload open for another chunk.
                    reply = new MoreProgramDataReply(command, buf, _managerProperties.ProgControl.CurProgDataSize);
                }
            }
            return reply;
        }

        /// <summary>
        /// Failed with no result code is the default for errors that have no more specific cause.
        /// </summary>
        private IFirmwareReply ProcErrorCommand(string message)
        {
            return ProcErrorCommand(message, UploadResult.Failed, UploadResultCode.None);
        }

        /// <summary>
        /// Ends the upload: progress is set to the whole file, the state to Idle, and the result
        /// and code are recorded. The returned null means no reply is sent.
        /// </summary>
        private IFirmwareReply ProcErrorCommand(string message, UploadResult result, UploadResultCode code)
        {
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            _managerProperties.ProgControl.SentProgDataSize = _managerProperties.ProgControl.FileSizeB;
            _managerProperties.CurState = UploadState.Idle;
            _managerProperties.UploadResult = result;
            _managerProperties.UploadResultCode = code;
            return null;
        }

        /// <summary>
        /// Maps the current flash address to a lower restart address so that a resumed upload
        /// begins on a boundary already known to be good. Addresses are taken relative to
        /// 0x01000000. For example, 0x01005000 gives relative 0x5000, which falls below 0x6000, so
        /// the restart address is 0x01001000. reprogStartAddress is written only when the result
        /// is true.
        /// </summary>
        private static bool CalcReprogStartAddress(uint startProgAddress, uint currProgAddress, ref uint reprogStartAddress)
        {
            // Left at zero for the invalid ranges, whose result is rejected below.
            uint reprogAddress = 0;
            var validReprogAddr = true;
            // In the default unchecked uint arithmetic, an address below the base wraps to a large
            // value, which falls into the last branch and is rejected.
            var relativeAddr = currProgAddress - Constants.BASE_OFFSET_ADDRESS;

            // Each range maps to a fixed boundary; for example, relative 0x25000 is below 0x30000
            // and gives 0x01010000. Relative addresses below 0x4000 have no entry.
            if (relativeAddr < 0x00004000)
            {
                validReprogAddr = false;
            }
            else if (relativeAddr < 0x00006000)
            {
                reprogAddress = 0x01001000;
            }
            else if (relativeAddr < 0x00008000)
            {
                reprogAddress = 0x01002000;
            }
            else if (relativeAddr < 0x00010000)
            {
                reprogAddress = 0x01004000;
            }
            else if (relativeAddr < 0x00020000)
            {
                reprogAddress = 0x01008000;
            }
            else if (relativeAddr < 0x00030000)
            {
                reprogAddress = 0x01010000;
            }
            else if (relativeAddr < 0x00040000)
            {
                reprogAddress = 0x01020000;
            }
            else if (relativeAddr < 0x00050000)
            {
                reprogAddress = 0x01030000;
            }
            else if (relativeAddr < 0x00060000)
            {
                reprogAddress = 0x01040000;
            }
            else if (relativeAddr < 0x00070000)
            {
                reprogAddress = 0x01050000;
            }
            else if (relativeAddr < 0x00080000)
            {
                reprogAddress = 0x01060000;
            }
            else
            {
                // Relative addresses from 0x80000 upward have no entry either.
                validReprogAddr = false;
            }

            // The caller derives the sent size as the restart address minus the start, so a
            // restart address below the start would wrap the unsigned difference.
            if (!validReprogAddr || reprogAddress < startProgAddress)
            {
                return false;
            }

            reprogStartAddress = reprogAddress;
            return true;
        }
    }
}
