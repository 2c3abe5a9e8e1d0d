/*
 * Checks the message layer that FirmwareMessageParser and the reply classes share. Device frames
 * are built by Frame without their checksum and parsed into command objects, and replies are
 * serialized back into the same kind, length and payload layout. PacketFormat adds a 16-bit
 * checksum per port unless that port's properties have it disabled.
 */
using System;
using System.Linq;
using DeviceFirmwareUpdaterPC.Device;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Messages;
using DeviceFirmwareUpdaterPC.Messages.Command;
using DeviceFirmwareUpdaterPC.Messages.Reply;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    public class MessageTests
    {
        private const int PortNum = 250;

        /// <summary>
        /// A frame as the device sends it, without the checksum: kind, length low byte first, payload.
        /// </summary>
        internal static byte[] Frame(CommandKind kind, params byte[] payload)
        {
            // For example, a 300-byte payload gives the length bytes 0x2C 0x01.
            return new[] { (byte)kind, (byte)payload.Length, (byte)(payload.Length >> 8) }.Concat(payload).ToArray();
        }

        [Fact]
        public void StartUploadFrameGivesTheDeviceRecordAndTheBlockSize()
        {
            var properties = new ManagerProperties { HexFilenameAndPath = "G61_APP_V2.7.hex" };

            // Payload: version 2, revision 3, maximum frame length 0x0405 sent high byte first, a
            // byte 1, then "g61" and a terminating 0.
            var command = FirmwareMessageParser.ParseCommand(
                Frame(CommandKind.StartUpload, 2, 3, 0x04, 0x05, 1, (byte)'g', (byte)'6', (byte)'1', 0), properties);

            var record = Assert.IsType<StartUploadCommand>(command).Record;
            Assert.Equal("2.3", record.BootCodeVersion.ToString());
            Assert.Equal(0x0405u, record.MaxFrameLength);
            // The lowercase id from the frame comes out uppercase.
            Assert.Equal("G61", record.DeviceIdStr);
            // Parsing StartUpload also writes the block size into the properties: a 0x405 frame
            // length gives a 0x400 block.
            Assert.Equal(0x400, properties.ProgControl.MaxProgDataSize);
        }

        [Theory]
        [InlineData(CommandKind.MoreProgramData, typeof(ProgramDataMoreCommand))]
        [InlineData(CommandKind.ProgramDataOk, typeof(ProgramDataOkCommand))]
        [InlineData(CommandKind.ProgramDataRetry, typeof(ProgramDataRetryCommand))]
        [InlineData(CommandKind.Unknown, typeof(UnknownCommand))]
        [InlineData(CommandKind.Terminate, typeof(TerminateCommand))]
        [InlineData(CommandKind.ProgramDataChecksumError, typeof(ProgramDataChecksumErrorCommand))]
        public void EmptyFramesGiveTheirCommand(CommandKind kind, Type type)
        {
            Assert.IsType(type, FirmwareMessageParser.ParseCommand(Frame(kind), new ManagerProperties()));
        }

        [Fact]
        public void FrameOfAnotherLengthOrKindIsRefused()
        {
            var frame = Frame(CommandKind.MoreProgramData, 1, 2);
            // The frame declares a 2-byte payload but only one byte is present, so parsing fails.
            Assert.Throws<ArgumentException>(() => FirmwareMessageParser.ParseCommand(frame.Take(4).ToArray(), new ManagerProperties()));
            // LastProgramData is a reply kind, which the parser refuses as a command.
            Assert.Throws<ArgumentException>(() => FirmwareMessageParser.ParseCommand(Frame(CommandKind.LastProgramData), new ManagerProperties()));
        }

        [Fact]
        public void RepliesSerializeKindLengthLowByteFirstAndPayload()
        {
            var start = FirmwareMessageParser.ParseCommand(Frame(CommandKind.StartUpload), new ManagerProperties());
            var more = new ProgramDataMoreCommand(new byte[0]);
            var data = HexImage.Data(1030);

            // '>' with length 4 and the load address in big-endian order.
            Assert.Equal(new byte[] { (byte)'>', 4, 0, 0x08, 0x00, 0x40, 0x00 }, new StartUploadReply(start, 0x08004000).Serialize());
            // Only DataLength bytes of the 1030-byte buffer are serialized, with the length 1024
            // written low byte first as 00 04.
            Assert.Equal(new byte[] { (byte)':', 0x00, 0x04 }.Concat(data.Take(1024)), new MoreProgramDataReply(more, data, 1024).Serialize());
            Assert.Equal(new byte[] { (byte)'=', 3, 0 }.Concat(data.Take(3)), new LastProgramDataReply(data, 3).Serialize());
        }

        [Fact]
        public void ProgramDataIsReadBackFromItsPayloadSegmentOnly()
        {
            var reply = new MoreProgramDataReply(new ProgramDataMoreCommand(new byte[0]), HexImage.Data(4), 4);
            var frame = reply.Serialize();

            // The segment skips the 3-byte header, so only the payload is read back.
            var read = reply.Deserialize(new ArraySegment<byte>(frame, 3, 4));

            Assert.Equal(HexImage.Data(4), read.ProgramData);
            Assert.Equal(4, read.DataLength);
        }

        [Fact]
        public void PacketChecksumIsTheSixteenBitSumSentLowByteFirst()
        {
            // 300 bytes of 0xFF sum to 76500 = 0x12AD4. Kept to 16 bits this is 0x2AD4, which is
            // sent as D4 2A.
            var message = Enumerable.Repeat((byte)0xFF, 300).ToArray();

            var sent = PacketFormat.ConvertCommand(new PacketFormat(message), out var checksum, PortNum);

            // The message array itself is returned, and the checksum comes back separately.
            Assert.Same(message, sent);
            Assert.Equal(new byte[] { 0xD4, 0x2A }, checksum);
            Assert.True(PacketFormat.CompareChecksum(message, 0x2AD4));
            Assert.Throws<PacketFormatException>(() => PacketFormat.ConvertCommand(new PacketFormat(new byte[2]), out checksum, PortNum));
        }

        [Fact]
        public void NoChecksumIsSentWhenTheDeviceTurnedItOff()
        {
            // Properties come from the shared Manager per port, so a separate port number keeps
            // this setting away from the other tests.
            Manager.Instance.GetProperties(PortNum + 1).Checksum = Utilities.ChecksumState.Disabled;

            PacketFormat.ConvertCommand(new PacketFormat(new byte[3]), out var checksum, PortNum + 1);

            Assert.Null(checksum);
        }
    }
}
