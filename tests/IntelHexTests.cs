/*
 * Converts small Intel hex texts to binary files and compares the bytes. Convert writes the hex to
 * a temp file, runs the converter with the chosen protocol and returns the binary or null,
 * deleting both files even when the conversion fails. The tests cover the standard layout, where a
 * four-byte load address is followed by data, and the enhanced layout, where a segment table is
 * used.
 */
using System.IO;
using System.Linq;
using DeviceFirmwareUpdaterPC.Utilities;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    public class IntelHexTests
    {
        private static byte[] Convert(string hex, ProtocolType protocol, out bool converted)
        {
            var hexPath = Path.GetTempFileName() + ".hex";
            var binPath = Path.ChangeExtension(hexPath, ".fwb");
            File.WriteAllText(hexPath, hex);
            try
            {
                converted = IntelHex.ConvertFileFromIntelToBinary(hexPath, binPath, protocol);
                return File.Exists(binPath) ? File.ReadAllBytes(binPath) : null;
            }
            finally
            {
                File.Delete(hexPath);
                File.Delete(binPath);
            }
        }

        [Fact]
        public void StandardLayoutIsLoadAddressThenDataFilledToAMultipleOfFour()
        {
            var data = HexImage.Data(10);
            // A type 4 record gives the upper address 0x0800, so the data record at 0x4000 loads
            // at 0x08004000, and a type 1 record ends the file.
            var hex = HexImage.Record(4, 0, 0x08, 0x00) + HexImage.Record(0, 0x4000, data) + HexImage.Record(1, 0);

            var binary = Convert(hex, ProtocolType.Standard, out var converted);

            Assert.True(converted);
            // The 4 address bytes are big-endian. The 10 data bytes are brought to 12, a multiple
            // of four, by repeating the last data byte twice.
            var expected = new byte[] { 0x08, 0x00, 0x40, 0x00 }.Concat(data).Concat(new[] { data[9], data[9] });
            Assert.Equal(expected, binary);
        }

        [Fact]
        public void StandardLayoutFillsAGapBetweenRecordsUpToTheNextRecordsAddress()
        {
            var first = HexImage.Data(4);
            var second = new byte[] { 0xAB, 0xCD, 0xEF, 0x12 };
            var hex = HexImage.Record(0, 0x4000, first) + HexImage.Record(0, 0x4008, second) + HexImage.Record(1, 0);

            var binary = Convert(hex, ProtocolType.Standard, out var converted);

            Assert.True(converted);
            // Without a type 4 record the upper address is 0. The first record ends at 0x4004, so
            // the four bytes up to 0x4008 are filled with 0xFF.
            var expected = new byte[] { 0, 0, 0x40, 0 }.Concat(first).Concat(Enumerable.Repeat((byte)0xFF, 4)).Concat(second);
            Assert.Equal(expected, binary);
        }

        [Fact]
        public void EnhancedLayoutIsSegmentCountThenAddressAndLengthPerSegment()
        {
            var first = HexImage.Data(4);
            var second = new byte[] { 0xAB, 0xCD };
            var hex = HexImage.Record(0, 0x0000, first) + HexImage.Record(0, 0x0100, second) + HexImage.Record(1, 0);

            var binary = Convert(hex, ProtocolType.Enhanced, out var converted);

            Assert.True(converted);
            // Two segments, counted in two big-endian bytes. Each segment has a four-byte address
            // and a four-byte length followed by its data: address 0 with length 4, then address
            // 0x100 with length 2.
            var expected = new byte[] { 0, 2, 0, 0, 0, 0, 0, 0, 0, 4 }.Concat(first)
                .Concat(new byte[] { 0, 0, 1, 0, 0, 0, 0, 2 }).Concat(second);
            Assert.Equal(expected, binary);
        }

        [Fact]
        public void RecordWithAWrongChecksumIsRefused()
        {
            var record = HexImage.Record(0, 0x4000, 1, 2, 3);
            // The last four characters of the record are replaced with 00 and a line ending, so
            // the stated checksum no longer matches the record.
            var hex = record.Substring(0, record.Length - 4) + "00\r\n" + HexImage.Record(1, 0);

            Convert(hex, ProtocolType.Standard, out var converted);

            Assert.False(converted);
        }
    }
}
