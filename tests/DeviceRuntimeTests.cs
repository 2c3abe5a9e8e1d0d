/*
 * Runs full upload sessions against DeviceRuntime with no real port. Load writes a hex image,
 * opens and checks it through the port's ManagerProperties, and starts the runtime, which gives
 * its command handler to CommandSource. Send then builds a device frame, parses it against the
 * same properties and calls that handler directly, returning the reply or null when none is sent.
 * The properties come from the shared Manager for port 240, so Load resets the result and
 * reprogramming flag that an earlier test may have left, and Dispose closes the stream and deletes
 * both the hex and the converted .fwb files.
 */
using System;
using System.IO;
using System.Linq;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Messages;
using DeviceFirmwareUpdaterPC.Messages.Reply;
using DeviceFirmwareUpdaterPC.Proxy;
using DeviceFirmwareUpdaterPC.Utilities;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    /// <summary>
    /// Hands the device's commands to DeviceRuntime through DeviceProxy, as LoggerDevice does.
    /// </summary>
    public class DeviceRuntimeTests : IDisposable
    {
        private const int PortNum = 240;
        private readonly ManagerProperties _properties = Manager.Instance.GetProperties(PortNum);
        private readonly CommandSource _device = new CommandSource();
        private string _hexName;

        private sealed class CommandSource : ILoggerDevice
        {
            /// <summary>
            /// Set when DeviceRuntime.Start calls SetMessageHandlers. Send calls it, so Load must
            /// run before any Send.
            /// </summary>
            public DeviceProxy.CommandHandler Handler;

            /// <summary>
            /// Subscriptions are accepted and dropped, so the runtime can attach its handlers but
            /// nothing is ever raised.
            /// </summary>
            public event RefreshProgressHandler OnRefreshProgress { add { } remove { } }
            public event FileUploadCompleteHandler OnFileUploadComplete { add { } remove { } }
            public event StatusErrorHandler OnAddError { add { } remove { } }

            public void SetMessageHandlers(DeviceProxy.CommandHandler commandHandler)
            {
                Handler = commandHandler;
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Prepares the port's image as Controller.RunUpdate does, then starts the runtime.
        /// </summary>
        private byte[] Load(string hexName, uint address, int length)
        {
            _hexName = hexName;
            var data = HexImage.Data(length);
            HexImage.Write(hexName, address, data);
            _properties.HexFilenameAndPath = hexName;
            // The hex file is converted to a binary next to the temp folder path and opened. The
            // validity check then compares its load address with the one the file name's model
            // expects.
            Assert.True(_properties.ConvertAndOpenBinaryFileStream());
            Assert.True(_properties.IsValidBinaryFile());
            _properties.ProgControl.IsReprogramming = false;
            _properties.LoadProgramControl();
            _properties.UploadResult = UploadResult.None;
            // Starting the runtime hands its handler to _device, so this comes after the program
            // control is loaded from the open image.
            new DeviceRuntime(PortNum).Start(_device);
            return data;
        }

        private IFirmwareReply Send(CommandKind kind, params byte[] payload)
        {
            // Parsing uses the same properties as the runtime, so a parsed StartUpload also sets
            // the block size the runtime sends.
            var command = FirmwareMessageParser.ParseCommand(MessageTests.Frame(kind, payload), _properties);
            _device.Handler(command, out var reply);
            return reply;
        }

        private IFirmwareReply StartUpload(string deviceId, byte version = 2, byte revision = 3)
        {
            // Payload: boot code version and revision, 0x04 0x05 as the maximum frame length
            // (which gives 1024-byte blocks), a byte 1, the device id in ASCII, and a terminating
            // 0.
            var payload = new byte[] { version, revision, 0x04, 0x05, 1 }.Concat(deviceId.Select(c => (byte)c)).Concat(new byte[] { 0 });
            return Send(CommandKind.StartUpload, payload.ToArray());
        }

        public void Dispose()
        {
            _properties.CloseBinaryFileStream();
            File.Delete(_hexName);
            // The converted binary is written to the temp folder under the hex name with a .fwb
            // extension.
            File.Delete(Path.Combine(Path.GetTempPath(), Path.ChangeExtension(_hexName, ".fwb")));
        }

        [Fact]
        public void ImageIsSentInBlocksFromTheLoadAddressUntilTheDeviceReportsOk()
        {
            // With 1500 bytes the image splits into one full 1024-byte block and a last block
            // holding the remaining 476 bytes.
            var data = Load("G61_APP_V2.7.HEX", 0x08004000, 1500);

            var start = Assert.IsType<StartUploadReply>(StartUpload("G61"));
            var first = Assert.IsType<MoreProgramDataReply>(Send(CommandKind.MoreProgramData));
            var last = Assert.IsType<LastProgramDataReply>(Send(CommandKind.MoreProgramData));
            var done = Send(CommandKind.ProgramDataOk);

            Assert.Equal(0x08004000u, start.FlashLoadAddress);
            Assert.Equal(data.Take(1024), first.ProgramData.Take(first.DataLength));
            // The last block still reports a length of a full block, 1024, although only 476 of
            // its bytes come from the image.
            Assert.Equal(1024, last.DataLength);
            Assert.Equal(data.Skip(1024), last.ProgramData.Take(476));
            Assert.Equal(0x5A, last.ProgramData[1023]);
            Assert.Equal(0, last.ProgramData[1024]);
            Assert.IsType<ProgramDataOkReply>(done);
            Assert.Equal(UploadResult.Passed, _properties.UploadResult);
            // Boot code version 2 and revision 3 from StartUpload are stored as "V2.3".
            Assert.Equal("V2.3", _properties.FromBootCodeVersion);
        }

        [Fact]
        public void RetrySendsTheSameBlockAgain()
        {
            var data = Load("G61_APP_V2.7.HEX", 0x08004000, 3000);
            StartUpload("G61");
            Send(CommandKind.MoreProgramData);
            // With 3000 bytes the second block covers image bytes 1024 to 2047 and is not the last
            // block.
            var second = (MoreProgramDataReply)Send(CommandKind.MoreProgramData);

            // A retry sends the block that was sent last again, without moving on to the next one.
            var again = Assert.IsType<MoreProgramDataReply>(Send(CommandKind.ProgramDataRetry));

            Assert.Equal(data.Skip(1024).Take(1024), second.ProgramData.Take(1024));
            Assert.Equal(data.Skip(1024).Take(1024), again.ProgramData.Take(again.DataLength));
        }

        [Theory]
        [InlineData("G5", 2, 3, UploadResult.Failed, UploadResultCode.IncompatibleType)]
        [InlineData("G61", 5, 5, UploadResult.UnsupportedBootstrap, UploadResultCode.IncompatibleBootstrapVersion)]
        public void StartIsRefusedForAnotherDeviceIdOrBootCodeFiveFive(string deviceId, byte version, byte revision,
            UploadResult result, UploadResultCode code)
        {
            Load("G61_APP_V2.7.HEX", 0x08004000, 100);

            // A refused start sends no reply, records why in UploadResult and UploadResultCode,
            // and leaves the port idle.
            Assert.Null(StartUpload(deviceId, version, revision));
            Assert.Equal(result, _properties.UploadResult);
            Assert.Equal(code, _properties.UploadResultCode);
            Assert.Equal(UploadState.Idle, _properties.CurState);
        }

        [Fact]
        public void ReprogrammingRestartsFromTheBoundaryBelowTheCurrentAddress()
        {
            var data = Load("G5_APP_V2.7.HEX", 0x01004000, 20000);
            StartUpload("G5");
            // An address set in the middle of the image before an Unknown command, which moves the
            // port into reprogramming.
            _properties.ProgControl.CurProgAddr = 0x01012345;

            Assert.Null(Send(CommandKind.Unknown));
            Assert.Equal(UploadState.Reprogramming, _properties.CurState);
            Assert.Equal(UploadResult.Terminated, _properties.UploadResult);

            // The restart address 0x01008000 lies 0x4000 past the load address 0x01004000, so the
            // first block sent is image bytes 0x4000 onward and the sent count becomes 0x4000 +
            // 1024.
            var restart = Assert.IsType<StartUploadReply>(StartUpload("G5"));
            var block = (MoreProgramDataReply)Send(CommandKind.MoreProgramData);
            Assert.Equal(0x01008000u, restart.FlashLoadAddress);
            Assert.Equal(UploadState.Programming, _properties.CurState);
            Assert.Equal(data.Skip(0x4000).Take(1024), block.ProgramData.Take(1024));
            Assert.Equal(0x4000u + 1024, _properties.ProgControl.SentProgDataSize);

            // 0x01005000 maps to 0x01001000, below the load address: refused, the address kept.
            _properties.ProgControl.CurProgAddr = 0x01005000;
            Assert.Null(Send(CommandKind.Unknown));
            Assert.Equal(UploadResult.Failed, _properties.UploadResult);
            Assert.Equal(0x01005000u, _properties.ProgControl.CurProgAddr);

            _properties.UploadResult = UploadResult.None;
            // One byte below the load address is refused in the same way.
            _properties.ProgControl.CurProgAddr = 0x01003FFF;
            Assert.Null(Send(CommandKind.Unknown));
            Assert.Equal(UploadResult.Failed, _properties.UploadResult);
        }

        [Theory]
        [InlineData(CommandKind.Terminate, UploadResult.Terminated)]
        [InlineData(CommandKind.ProgramDataChecksumError, UploadResult.Failed)]
        [InlineData(CommandKind.ProgramDataAddressError, UploadResult.Failed)]
        public void TerminateAndErrorReportsEndTheUpload(CommandKind kind, UploadResult result)
        {
            Load("G61_APP_V2.7.HEX", 0x08004000, 100);
            StartUpload("G61");

            Assert.Null(Send(kind));
            Assert.Equal(result, _properties.UploadResult);
            // Ending an upload marks the whole file as sent, so the sent count equals the file
            // size.
            Assert.Equal(_properties.ProgControl.FileSizeB, _properties.ProgControl.SentProgDataSize);
        }
    }
}
