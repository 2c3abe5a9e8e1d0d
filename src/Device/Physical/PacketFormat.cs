using System;
using System.Linq;
using System.Runtime.InteropServices;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Device.Physical
{
	/// <summary>
	/// Defines the packet format structure.
	/// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class PacketFormat
    {
		/// <summary>
		/// Some response messages do not have any parameters and only the payload length is
		/// used to describe the response.
		/// </summary>      
        public byte[] Payload { get; private set; }

        /// <summary>
		/// Packet payload length.
		/// </summary>
        public ushort PayloadLength { get; private set; }

		/// <summary>
		/// Check-sum is the 16-bit sum of every byte in the data payload.
		/// </summary>      
        public ushort Checksum { get; private set; }
		
        /// <summary>
		/// Constructor: Creates an empty packet format.
		/// </summary>      
        public PacketFormat() : this(null) { }

        /// <summary>
		/// Constructor: Creates a Packet format for outgoing messages.
		/// </summary>
		/// <param name="bytePayload">Byte payload.</param>
        public PacketFormat(byte[] bytePayload) : this(bytePayload, bytePayload != null ? (ushort) bytePayload.Length : (ushort) 0) { }

        /// <summary>
		/// Constructor: Creates a Packet format for outgoing messages.
		/// </summary>
		/// <param name="bytePayload">Byte payload.</param>
		/// <param name="payloadLength">Length of the payload.</param>
        public PacketFormat(byte[] bytePayload, ushort payloadLength)
        {
            // The checksum is computed from the payload only, never from header bytes.
            Payload = bytePayload;
            PayloadLength = payloadLength;
            Checksum = ComputeChecksum(bytePayload);
        }

		/// <summary>
		/// Verifies that two checksums are identical.
		/// </summary>
		/// <param name="bytePayload">Byte Payload.</param>
		/// <param name="checksum">Checksum as ushort.</param>
		/// <returns>Returns true/false.</returns>
        public static bool CompareChecksum(byte[] bytePayload, ushort checksum)
        {
            return ComputeChecksum(bytePayload) == checksum;
        }

        /// <summary>
        /// Writes the checksum of the entire array into its last two bytes. The array must be at
        /// least 5 bytes, so that three header bytes remain. The sum is taken before the slots are
        /// overwritten, so their current values count.
        /// </summary>
        public static void SetChecksum(byte[] bytePacket)
        {
            var usChk = ComputeChecksum(bytePacket);
            var iChkLength = bytePacket.Length - 2;
            if(iChkLength < 3)
                throw new PacketFormatException(Constants.INVALID_PACKET_LENGTH_SMALL);

            var byteChk = BitConverter.GetBytes(usChk);
            Array.Copy(byteChk, 0, bytePacket, iChkLength, byteChk.Length);
        }
 
        /// <summary>
		/// Computes the checksum.
		/// </summary>
		/// <param name="bytePayload">Byte payload.</param>
		/// <returns>Returns compute checksum.</returns>
        private static ushort ComputeChecksum(byte[] bytePayload)
        {
            // A null payload sums to zero, so a packet without payload carries checksum 0.
            if (bytePayload == null)
            {
                return 0;    
            }
            
            // Sums in uint, then truncates to 16 bits: bytes summing to 70000 give 4464.
            uint sum = 0;
            for (uint i = 0; i < bytePayload.Length; ++i)
            {
                sum += bytePayload[i];
            }
            return (ushort)sum;
        }

        /// <summary>
        /// Converts an outgoing packet into the message bytes to send to the device port.
        /// </summary>
        /// <param name="packet">Outgoing packet message.</param>
        /// <param name="byteChecksum">Checksum bytes, or null if the checksum is not enabled.</param>
        /// <param name="portNum">Target Device Port</param>
        /// <returns></returns>
        public static byte[] ConvertCommand(PacketFormat packet, out byte[] byteChecksum, int portNum)
        {
            // Rejects a null packet and any payload shorter than three bytes.
            CheckPacket(packet);

            // The payload is sent as is; no header is added here.
            var byteMessage = packet.Payload;

            // No 16-bit checksum if flag is off.
            byteChecksum = Manager.Instance.GetProperties(portNum).Checksum == ChecksumState.Enabled
                               ? BitConverter.GetBytes(packet.Checksum)
                               : null;

			return byteMessage;

        }
        
		/// <summary>
		/// Converts a received message into a packet.
		/// </summary>
		/// <param name="byteMessage">Byte-message.</param>
		/// <param name="packet">The resulting packet.</param>
        public static void ConvertCommand(byte[] byteMessage, out PacketFormat packet)
        {
            // The last two bytes are taken as the checksum and the rest as payload. A 2-byte
            // message gives a null payload.
            packet = new PacketFormat();
			
            int iDataIndex = 0;
            int iDataLength = byteMessage.Length - 2; // 16-bit (UShort or 2-bytes)

            if (iDataLength < 0)
            {
                throw new PacketFormatException(string.Format(Constants.INVALID_PACKET_LENGTH,
                    byteMessage.Length,
                    byteMessage.Length + 2)); 
            }
            
            // An empty payload stays null rather than a zero-length array, in line with the null
            // case in ComputeChecksum.
            if(iDataLength==0)
            {
                packet.Payload = null;
            }
            else
            {
                packet.Payload = new byte[iDataLength];
                Array.Copy(byteMessage, iDataIndex, packet.Payload, 0, iDataLength);
            }

            iDataIndex += iDataLength;

			// Replaces the checksum the constructor computed, so the field holds the received
			// value.
			packet.Checksum = BitConverter.ToUInt16(byteMessage, iDataIndex);
           
		}

        private static void CheckPacket(PacketFormat packet)
        {
            if (packet == null)
            {
                throw new ArgumentException("CheckPacket:packet");
            }
            CheckPacket(packet.PayloadLength);
        }

        /// <summary>
        /// The three-byte minimum applies to the payload of outgoing packets.
        /// </summary>
        private static void CheckPacket(int packetLength)
        {
            if (packetLength < 3)
            {
                throw new PacketFormatException(string.Format(
                    Constants.INVALID_PACKET_LENGTH,
                    packetLength, 3));                 
            }            
        }
 
        /// <summary>
        /// Each payload byte and the checksum are written through ToHexStr with the given widths.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            if (Payload != null && PayloadLength > 0)
            { 
                sb.Append("Payload : \r\n");
                foreach (var c in Payload)
                {
                    sb.Append(c.ToHexStr(4) + " ");
                }
            }
            sb.Append("\r\n");

            sb.Append("Checksum : ");
            sb.Append(Checksum.ToHexStr(8) + " ");
            sb.Append("\r\n");

            return sb.ToString();
        }
    }
}
