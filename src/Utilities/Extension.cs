/*
 * Extension helpers that split 16-bit words into bytes, parse strings with a fallback value,
 * format numbers as hex text or times, and produce big-endian byte arrays.
 */
using System;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public static class Extension
    {
        public static byte LowByte(this ushort word)
        {
            // Example: 0x1234 gives a low byte of 0x34 and a high byte of 0x12.
            return (byte)(word & 0xFF);
        }

        public static byte HighByte(this ushort word)
        {
            return (byte) ((word >> 8) & 0xFF);
        }

        /// <summary>
        /// Null, malformed or out-of-range text all raise from Parse and fall back to defaultValue.
        /// </summary>
        public static int StrToInt(this string str, int defaultValue)
        {
            try
            {
                return Int32.Parse(str);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static bool StrToBool(this string str, bool defaultValue)
        {
            try
            {
                return bool.Parse(str);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static double StrToDouble(this string str, double defaultValue)
        {
            try
            {
                return double.Parse(str);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string ToHexStr(this int value, int bits)
        {
            // The digit count is bits/2, so bits of 8 pads to four digits and 255 becomes "00FF".
            var numOfBytes = bits/2;
            var hexFormat = string.Format(@"X{0}", numOfBytes);

            return value.ToString(hexFormat);
        }

        public static string ToHexStr(this uint value, int bits)
        {
            var numOfBytes = bits/2;
            var hexFormat = string.Format(@"X{0}", numOfBytes);

            return value.ToString(hexFormat);
        }

        public static string ToHexStr(this ushort value, int bits)
        {
            var numOfBytes = bits/2;
            var hexFormat = string.Format(@"X{0}", numOfBytes);

            return value.ToString(hexFormat);
        }

        public static string ToHexStr(this byte value, int bits)
        {
            var numOfBytes = bits/2;
            var hexFormat = string.Format(@"X{0}", numOfBytes);

            return value.ToString(hexFormat);
        }

        public static uint ToHex(this uint value, int bits)
        {
            // Reads the hex digits as a decimal number. With bits of 4, 0x12 becomes "12" and then
            // 12, and any value whose hex digits include A–F throws FormatException.
            return Convert.ToUInt32(value.ToHexStr(bits));
        }

        public static uint ToHex(this ushort value, int bits)
        {
            return Convert.ToUInt32(value.ToHexStr(bits));
        }

        public static uint ToHex(this byte value, int bits)
        {
            return Convert.ToUInt32(value.ToHexStr(bits));
        }

        public static string ToStrInSec(this TimeSpan ts)
        {
            // Uses only the hours component, so whole days are dropped: 1 day 2 hours shows as
            // "02:00:00".
            return string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Always returns four bytes, most significant first, so 0x01020304 gives 01 02 03 04 on
        /// any host.
        /// </summary>
        public static byte[] ToBigEndianBytes(this uint value, ushort size)
        {
            var intBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(intBytes);
            return intBytes;
        }
    }
}
