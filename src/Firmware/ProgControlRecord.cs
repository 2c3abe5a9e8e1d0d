using System.Text;

using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Firmware
{
    /// <summary>
    /// Program control records, mainly used when uploading firmware code to the target device.
    /// </summary>
    public class ProgControlRecord
    {
        /// <summary>
        /// True if it is start of the segment
        /// </summary>
        public bool IsStartOfSegment;

        /// <summary>
        /// True if the device is in progress of reprogramming.
        /// It is assertedd upon loading program control information from the binary file.
        /// </summary>
        public bool IsReprogramming;

        //For SDI-12 single file support

        /// <summary>
        /// Set and get the SDI-12 total segment number read from the binary file
        /// </summary>
        public ushort TotalSegmentNbr;

        /// <summary>
        /// Set and get the SDI-12 segment counter of the current segment number
        /// </summary>
        public ushort CurSegmentNbr;

        /// <summary>Set and get the reading size of the current segment</summary>
        public int CurSegmentReadSize;

        /// <summary>Set and get the total segment size</summary>
        public int CurSegmentTotalSize;

        /// <summary>Set and get the program data size</summary>
        public ushort CurProgDataSize;

        /// <summary>Set and get the binary read size</summary>
        public ushort CurReadSize;

        /// <summary>Set and get the maximum program data size</summary>
        public ushort MaxProgDataSize;

        /// <summary>Set and get the total bytes read from the binary file</summary>
        public int TotalReadSize;

        /// <summary>Set and get the total upploaded data size in bytes</summary>
        public uint SentProgDataSize;

        /// <summary>Set and get the binary file size in bytes</summary>
        public uint FileSizeB;

        /// <summary>Set and get the start address of the program</summary>
        public uint StartProgAddr;
        
        /// <summary>Set and get the current program counter address</summary>
        public uint CurProgAddr;

        /// <summary>
        /// Set and get the programming state flag
        /// </summary>
        public uint ProgFlag;

        /// <summary>
        /// Return a stringified instance of the current class to be used in the UI window.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            // Shows the current address and chunk size in hexadecimal for the progress display.
            sb.Append("  Address: 0x" + CurProgAddr.ToHexStr(16));
            sb.Append("; Data size: 0x" + CurProgDataSize.ToHexStr(16));
            sb.Append("\r\n");
            return sb.ToString();
        }
    }
}
