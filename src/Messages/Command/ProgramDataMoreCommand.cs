/*
 * Holds raw program bytes as the MoreProgramData command. The length declared to the base is the
 * array length, or zero for null. SerializePayload copies the array into the segment, and
 * Deserialize takes every byte from the segment offset to the end of the backing array.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using System.Text;

    public class ProgramDataMoreCommand : AbstractFirmwareCommand
    {
        public byte[] Payload
        {
            get; private set;
        }

        public ProgramDataMoreCommand(byte[] payload) : base(CommandKind.MoreProgramData, GetEncodingLength(payload))
        {
            Payload = payload;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
            // Copies Payload.Length bytes, which equals the length declared to the base when the
            // command was built.
            System.Array.Copy(Payload, 0, payloadSegment.Array, payloadSegment.Offset, Payload.Length);
        }

        internal static ProgramDataMoreCommand Deserialize(ArraySegment<byte> payloadSegment)
        {
            int currentOffSet = payloadSegment.Offset;
            // The length is measured to the end of the underlying array rather than by the
            // segment's Count. For example, a 10-byte array with offset 4 yields 6 payload bytes.
            uint payloadLength = (uint)(payloadSegment.Array.Length - currentOffSet);
            byte[] payload = new byte[payloadLength];
            for (int i = 0; i < payloadLength; i++)
            {
                payload[i] = payloadSegment.Array[currentOffSet++];
            }
            return new ProgramDataMoreCommand(payload);
        }

        private static int GetEncodingLength(byte[] payload)
        {
            int encodingLength = 0;
            
            // Payload
            if (payload != null)
            {
                encodingLength += payload.Length;
            }

            return encodingLength;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Received the PROGRAM REQUEST command\r\n");

            if (Payload != null && Payload.Length > 0)
            {
                stringBuilder.Append("Payload : \r\n");
                // Bytes are listed on one line, each formatted by ToHexStr and followed by a
                // space.
                foreach (byte b in Payload)
                {
                    stringBuilder.Append(Utilities.Extension.ToHexStr(b, 4) + " ");
                }
                stringBuilder.Append("\r\n");
            }            
            
            return stringBuilder.ToString();
        }
    }
}
