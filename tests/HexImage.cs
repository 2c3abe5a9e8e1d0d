using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceFirmwareUpdaterPC.Tests
{
    /// <summary>
    /// Writes Intel HEX test images and the data they hold.
    /// </summary>
    internal static class HexImage
    {
        public static byte[] Data(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 251)).ToArray();
        }

        /// <summary>
        /// An extended linear address record, then data records of 16 bytes, then the end record.
        /// </summary>
        public static void Write(string path, uint address, byte[] data)
        {
            var text = new StringBuilder(Record(4, 0, (byte)(address >> 24), (byte)(address >> 16)));
            for (var i = 0; i < data.Length; i += 16)
            {
                text.Append(Record(0, (ushort)(address + i), data.Skip(i).Take(16).ToArray()));
            }
            File.WriteAllText(path, text.Append(Record(1, 0)).ToString());
        }

        public static string Record(byte type, ushort address, params byte[] data)
        {
            var sum = data.Length + (address >> 8) + (address & 0xFF) + type + data.Sum(b => b);
            return string.Format(":{0:X2}{1:X4}{2:X2}{3}{4:X2}\r\n", data.Length, address, type,
                string.Concat(data.Select(b => b.ToString("X2"))), (byte)-sum);
        }
    }
}
