/*
 * Converts an Intel HEX text file into a binary upload image. Each record is read once to check
 * its start code, verify its two's-complement checksum and find the line ending; the stream then
 * seeks back and the record is processed by type. With the Standard protocol the image is one
 * contiguous block, padded across address gaps and out to a multiple of four. With the Enhanced
 * protocol the image is a segment count followed by segments, each holding an address, a
 * back-patched length and its data. Extended address records change the base added to later data
 * addresses.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public sealed class IntelHex
    {
        /// <summary>
        /// Holds the two bytes of the segment count that SetSegmentNumber writes, high byte first.
        /// </summary>
        public struct ProgFileRecord
        {
            public ProgSegmentRecord[] Segment;
            public byte SegmentNbrHigh;
            public byte SegmentNbrLow;
        }

        /// <summary>
        /// Per-segment fields; here only Length is used, as a four-byte scratch buffer in
        /// SetLengthField and ClearLengthField.
        /// </summary>
        public struct ProgSegmentRecord
        {
            public byte[]
                Address,
                Length,
                Data;
        }

        /// <summary>
        /// Checks that both paths have an extension and then runs the conversion. Any failure other
        /// than an IntelHexException is wrapped in one, while a malformed file shows up as a false
        /// result.
        /// </summary>
        public static bool ConvertFileFromIntelToBinary(string intelImageFilenameAndPath, string binaryImageFilenameAndPath, ProtocolType protocol)
        {
            try
            {
                if (string.IsNullOrEmpty(Path.GetExtension(intelImageFilenameAndPath)))
                    throw new ArgumentException("Filename is not valid.", nameof(intelImageFilenameAndPath));

                if (string.IsNullOrEmpty(Path.GetExtension(binaryImageFilenameAndPath)))
                    throw new ArgumentException("Filename is not valid.", nameof(binaryImageFilenameAndPath));

                return ConvertImageFileFromIntelToBinaryImpl(intelImageFilenameAndPath, binaryImageFilenameAndPath,
                    protocol);
            }
            catch (IntelHexException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new IntelHexException(e);
            }
        }

        /// <summary>
        /// Returns false on the first malformed record or on any exception, and the output file may
        /// then hold a partial image.
        /// </summary>
        private static bool ConvertImageFileFromIntelToBinaryImpl(string intelImageFilenameAndPath,
            string binaryImageFilenameAndPath, ProtocolType protocol)
        {
            FileStream intelFileStream = null;
            FileStream binFileStream = null;
            // Holds PROG_FILL_CHAR while address gaps are filled, but the last data byte after
            // that, and this value pads the end of a Standard image; with no data records it stays
            // 0x00.
            byte FillerByte = 0x00;

            try
            {
                // Counts the bytes written to a Standard image, gap fill included, and is used for
                // the final four-byte alignment.
                int FlashBytes = 0;
                ushort Segments = 0;

                intelFileStream = File.OpenRead(intelImageFilenameAndPath);

                binFileStream = File.Open(binaryImageFilenameAndPath, FileMode.Create, FileAccess.Write);

                // DataAddress holds the extended linear base, LastAddress the extended segment
                // base, and SegmentAddress their sum, which is added to each record's 16-bit
                // address.
                uint DataAddress = 0;
                uint LastAddress = 0;
                uint SegmentAddress = 0;
                // Next address the output has reached; each record address is compared with it to
                // detect gaps.
                uint SegmentStart = 0;

                bool LastRecordRead = false;
                // False until the first data record, which writes the leading address and, for
                // Enhanced, the first segment header.
                bool FirstSegment = false;
                int SegmentSize = 0;

                while (!LastRecordRead)
                {
                    var MemBuf = new byte[Constants.INTEL_HEX_MAX_LINE_LEN];
                    // Reads the fixed front of a record: the start code, then byte count, address
                    // and type as ASCII hex.
                    FileUtils.FileRead(intelFileStream, ref MemBuf, 0, Constants.INTEL_HEX_HEADER_LEN);

                    if (MemBuf[0] != Constants.INTEL_HEX_START_OF_RECORD) // start code
                        return false;

                    var DataLength =
                        Ascii2Hex(MemBuf[1], MemBuf[2]); // byte count (2 hex digit, 1 byte in upload record)
                    // The checksum sums every decoded byte in a byte variable, so it wraps modulo
                    // 256.
                    var ChkSum = DataLength; // Add to check sum

                    var Tmp = Ascii2Hex(MemBuf[3], MemBuf[4]); // address1 (4 hex digit, 2 bytes in upload record)
                    uint bAddress = Tmp;
                    // Example: address digits 12 and 34 give 0x12 << 8 plus 0x34, which is 0x1234.
                    bAddress <<= 8;
                    ChkSum += Tmp;

                    Tmp = Ascii2Hex(MemBuf[5], MemBuf[6]); // address2
                    bAddress += Tmp;
                    ChkSum += Tmp;

                    Tmp = Ascii2Hex(MemBuf[7], MemBuf[8]); // record type	2 hex digit, 1 byte in upload record)
                    var recordType = (ushort) Tmp;
                    ChkSum += Tmp;

                    // This first pass only sums the data bytes for the checksum; they are read
                    // again after the seek below.
                    if (DataLength > 0)
                        for (ushort i = 0; i < DataLength; i++)
                        {
                            if (FileUtils.FileRead(intelFileStream, ref MemBuf, 0, 2) != 2) return false;
                            Tmp = Ascii2Hex(MemBuf[0], MemBuf[1]);
                            ChkSum += Tmp;
                        }

                    // Two's complement of the sum: bytes summing to 0x23 expect a checksum of
                    // 0xDD.
                    ChkSum = (byte) (~ChkSum + 1);
                    if (FileUtils.FileRead(intelFileStream, ref MemBuf, 0, 2) != 2)
                        return false;

                    if (Ascii2Hex(MemBuf[0], MemBuf[1]) != ChkSum)
                        return false;

                    if (FileUtils.FileRead(intelFileStream, ref MemBuf, 0, 2) != 2)
                        return false;

                    // Tests the two bytes after the checksum against CR and LF; because of &&, the
                    // record is rejected only when neither matches.
                    if (MemBuf[0] != 0x0D && MemBuf[1] != 0x0A)
                        return false;

                    // Rewinds over the data digits, checksum and line ending, 2*(DataLength+2)
                    // characters: for 16 data bytes that is 36, leaving the stream at the first
                    // data digit.
                    if (intelFileStream.Seek((DataLength + 2) * -2, SeekOrigin.Current) == -1)
                        return false;

                    switch (recordType)
                    {
                        case ((int) RecordType.Data):
                            // The absolute address is the record's 16-bit address plus the current
                            // extended base.
                            var recordAddress = bAddress + SegmentAddress;
                            FillerByte = Constants.PROG_FILL_CHAR;

                            // The first data record writes the image's leading address; Enhanced
                            // first writes segment count 1, then the address and a zeroed length
                            // field to patch later.
                            if (!FirstSegment)
                            {
                                SegmentStart = recordAddress;
                                FirstSegment = true;

                                if (protocol == ProtocolType.Enhanced)
                                {
                                    Segments = 1;
                                    SetSegmentNumber(binFileStream, Segments);
                                    SetProgramAddress(binFileStream, recordAddress, Constants.UPLOAD_ADDRESS_SIZE);
                                    ClearLengthField(binFileStream);
                                    SegmentSize = 0;
                                }
                                else
                                {
                                    SetProgramAddress(binFileStream, recordAddress, Constants.UPLOAD_ADDRESS_SIZE);
                                }
                            }

                            // Normal output is one contiguous image, so gaps between records are
                            // filled with 0xFF up to recordAddress.
                            if (protocol == ProtocolType.Standard)
                            {
                                // Nothing is filled for address 0, and a record below SegmentStart
                                // writes no gap, so its bytes simply follow.
                                if (recordAddress > 0)
                                    for (var j = SegmentStart; j < recordAddress; j++) // fill address gaps
                                    {
                                        ++SegmentStart;
                                        ++FlashBytes;
                                        FileUtils.FileWrite(binFileStream, FillerByte);
                                    }
                            }
                            else
                            {
                                // Any forward jump in address closes the current segment by
                                // patching its length, then opens a new one with its own address
                                // and a zeroed length.
                                if (recordAddress > 0)
                                    if (SegmentStart < recordAddress)
                                    {
                                        ++Segments;
                                        // SetLengthField seeks back over the segment data to reach
                                        // the placeholder, so the stream must sit just after this
                                        // segment's last byte.
                                        SetLengthField(binFileStream, (uint) SegmentSize);
                                        SetProgramAddress(binFileStream, recordAddress, Constants.UPLOAD_ADDRESS_SIZE);
                                        ClearLengthField(binFileStream);
                                        SegmentSize = 0;
                                        SegmentStart = recordAddress;
                                    }
                            }

                            // Second pass: each data byte is decoded and written, and SegmentStart
                            // advances so the next record sees where this one ended.
                            if (DataLength > 0)
                                for (ushort i = 0; i < DataLength; i++)
                                {
                                    ++SegmentStart;
                                    FileUtils.FileRead(intelFileStream, ref MemBuf, 0, 2);
                                    FillerByte = Ascii2Hex(MemBuf[0], MemBuf[1]);
                                    ++FlashBytes;
                                    // Marshal.SizeOf of a byte is 1, so SegmentSize counts data
                                    // bytes.
                                    SegmentSize += Marshal.SizeOf(FillerByte);
                                    FileUtils.FileWrite(binFileStream, FillerByte);
                                }

                            // Skips the checksum and the CR LF, four characters, to reach the next
                            // record.
                            FileUtils.FileRead(intelFileStream, ref MemBuf, 0, 4);

                            break;
                        case ((int) RecordType.EndFile):
                            if (protocol == ProtocolType.Standard)
                            {
                                // Pads a Standard image to a multiple of four: 10 bytes written
                                // give a bytePosition of 2 and 2 extra bytes.
                                uint bytePosition = (uint) (FlashBytes % 4);
                                if (bytePosition != 0)
                                    FileUtils.FileWrite(binFileStream, FillerByte,
                                        4 - (int) bytePosition);
                            }
                            else
                            {
                                // Enhanced end: patch the last segment's length, rewrite the
                                // segment count at the start of the file, then return to the end.
                                SetLengthField(binFileStream, (uint) SegmentSize);
                                binFileStream.Seek(0, SeekOrigin.Begin);
                                SetSegmentNumber(binFileStream, Segments);
                                binFileStream.Seek(0, SeekOrigin.End);
                            }

                            LastRecordRead = true;
                            FileUtils.FileClose(intelFileStream);
                            FileUtils.FileClose(binFileStream);
                            break;
                        case ((int) RecordType.ExtSegmentAddress):
                            // Reads the data digits plus the checksum and CR LF in one go,
                            // starting from the first data digit where the earlier seek left the
                            // stream.
                            FileUtils.FileRead(intelFileStream, ref MemBuf, 0, (DataLength * 2) + 2 + 2);
                            if (DataLength < 2) return false;
                            LastAddress = Ascii2Hex(MemBuf[0], MemBuf[1]);
                            LastAddress <<= 8;
                            LastAddress += Ascii2Hex(MemBuf[2], MemBuf[3]);
                            // The segment base is the 16-bit value times 16, so data 0x1000 gives
                            // 0x10000.
                            LastAddress <<= 4;

                            SegmentAddress = LastAddress + DataAddress;
                            break;
                        // Start address records are read past, but their values are not applied.
                        case ((int) RecordType.StartSegmentAddress):
                            FileUtils.FileRead(intelFileStream, ref MemBuf, 0, (DataLength * 2) + 2 + 2);
                            if (DataLength < 2) return false;
                            break;
                        case ((int) RecordType.ExtLinearAddress):
                            FileUtils.FileRead(intelFileStream, ref MemBuf, 0, (DataLength * 2) + 2 + 2);
                            if (DataLength < 2) return false;

                            DataAddress = Ascii2Hex(MemBuf[0], MemBuf[1]);
                            DataAddress <<= 8;
                            DataAddress += Ascii2Hex(MemBuf[2], MemBuf[3]);
                            // The linear base is the 16-bit value times 65536, so data 0x0800
                            // gives 0x08000000.
                            DataAddress <<= 16;

                            SegmentAddress = LastAddress + DataAddress;
                            break;
                        case ((int) RecordType.StartLinearAddress):
                            FileUtils.FileRead(intelFileStream, ref MemBuf, 0, (DataLength * 2) + 2 + 2);
                            if (DataLength < 2) return false;
                            break;
                        default:
                            return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                FileUtils.FileClose(binFileStream);
                FileUtils.FileClose(intelFileStream);
            }
        }

        /// <summary>
        /// Goes back over segmentDataSize data bytes and the 4-byte placeholder, writes the length
        /// big-endian, then returns to where it started; a size of 0x0120 writes 00 00 01 20.
        /// </summary>
        private static void SetLengthField(FileStream fileHandle, uint segmentDataSize)
        {
            ProgSegmentRecord MemBuf;
            MemBuf.Length = new byte[4];
            MemBuf.Length[0] = (byte) ((segmentDataSize & 0xFF000000) >> 24);
            MemBuf.Length[1] = (byte) ((segmentDataSize & 0x00FF0000) >> 16);
            MemBuf.Length[2] = (byte) ((segmentDataSize & 0x0000FF00) >> 8);
            MemBuf.Length[3] = (byte) (segmentDataSize & 0x000000FF);

            long position = -1*(segmentDataSize + 4);
            fileHandle.Seek(position, SeekOrigin.Current);
            FileUtils.FileWrite(fileHandle, MemBuf.Length, 4);
            position = segmentDataSize;
            fileHandle.Seek(position, SeekOrigin.Current);
        }

        /// <summary>
        /// Writes a four-byte zero length that SetLengthField later overwrites.
        /// </summary>
        private static void ClearLengthField(FileStream fileHandle)
        {
            ProgSegmentRecord MemBuf;
            MemBuf.Length = new byte[4];
            MemBuf.Length[0] = 0;
            MemBuf.Length[1] = 0;
            MemBuf.Length[2] = 0;
            MemBuf.Length[3] = 0;
            FileUtils.FileWrite(fileHandle, MemBuf.Length, 4);
        }

        /// <summary>
        /// Writes the top uploadAddressSize bytes of address, most significant first: with size 4,
        /// 0x00012345 gives 00 01 23 45, and with size 3 the lowest byte is dropped.
        /// </summary>
        private static void SetProgramAddress(FileStream fileHandle, uint address, int uploadAddressSize)
        {
            uint tmp = address;
            for (var i = 0; i < uploadAddressSize; i++)
            {
                var MemBuf = (byte)((tmp & 0xFF000000) >> 24);
                tmp <<= 8;
                FileUtils.FileWrite(fileHandle, MemBuf);
            }
        }

        /// <summary>
        /// Writes the count high byte first, so 3 segments give 00 03.
        /// </summary>
        private static void SetSegmentNumber(FileStream fileHandle, ushort number)
        {
            ProgFileRecord MemBuf;
            MemBuf.SegmentNbrHigh = (byte) ((number & 0xFF00) >> 8);
            MemBuf.SegmentNbrLow = (byte) (number & 0x00FF);
            FileUtils.FileWrite(fileHandle, MemBuf.SegmentNbrHigh);
            FileUtils.FileWrite(fileHandle, MemBuf.SegmentNbrLow);
        }

        /// <summary>
        /// Decodes two ASCII hex digits into one byte, so '5' and 'A' give 0x5A. Only digits and
        /// uppercase A-F are handled; any code above '9' is taken as a letter counted from 'A'.
        /// </summary>
        private static byte Ascii2Hex(int highCode, int lowCode)
        {
            byte Tmp;
            if (highCode <= '9')
                Tmp = (byte) ((highCode - '0') << 4);
            else
                Tmp = (byte) ((highCode - ('A' - 10)) << 4);
            if (lowCode <= '9')
                Tmp |= (byte) (lowCode - '0');
            else
                Tmp |= (byte) (lowCode - ('A' - 10));
            return Tmp;
        }
    }
}
