/*
 * Small helpers for byte order, upload time estimates and parsing version text.
 */
using System;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public static class MiscUtils
    {
        /// <summary>
        /// Takes the low byte first: GetWord(0x34, 0x12) returns 0x1234.
        /// </summary>
        public static ushort GetWord(byte lByte, byte hByte)
        {
            return (ushort) (lByte + (hByte << 8));
        }

        /// <summary>
        /// Reads count bytes from the array's start, most significant first, into a uint: {0x01,
        /// 0x02} with count 2 gives 0x0102, and beyond four bytes the leading ones shift out.
        /// </summary>
        public static uint ValueFromBytesInBigEndian(this byte[] b, ushort count)
        {
            uint r = 0;
            var o = (ushort) b.GetLowerBound(0);
            for (ushort i = (ushort) (o + count - 1), j = (ushort) o; j <= i; j++)
            {
                r <<= 8;
                r += b[j];
            }

            return r;
        }

        public static TimeSpan EstimateUploadTime(int baud, int totalBitsInWord, uint fileSizeB, int blockSize,
            int blockTransferDelayMs)
        {
            // Example: 9600 baud at 10 bits per word gives 960 bytes/s, and 9600 bytes in 256-byte
            // blocks with a 50 ms delay take 10 s plus 37 × 0.05 s, which truncates to 11 s.
            var bitTime = 1.0/baud*1000.0;
            var nBytesPerSec = 1000.0/bitTime/totalBitsInWord;
            var totalFileTransmitSec = fileSizeB/nBytesPerSec;
            var delay = blockTransferDelayMs/1000.0;
            var uploadTime = (fileSizeB/blockSize)*delay + totalFileTransmitSec;
            return new TimeSpan(0, 0, 0, (int) uploadTime);
        }

        public static Version GetVersion(string versionStr)
        {
            try
            {
                // A leading V or v is dropped and a bare number gains .0, so "v2" becomes 2.0;
                // text that fails to parse returns null.
                if (versionStr.ToUpper().StartsWith("V"))
                    versionStr = versionStr.Substring(1, versionStr.Length - 1);
                if (versionStr.IndexOfAny(new[] { '.' }) == -1)
                    versionStr += ".0";
                return new Version(versionStr);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
