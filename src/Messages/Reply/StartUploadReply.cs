/*
 * Sends the flash load address as a four-byte big-endian payload. The public constructor echoes
 * the answered command's kind, while the private one, reached through Deserialize, fixes the kind
 * to StartUpload.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Reply
{    
    using System;
    using System.Text;

    public class StartUploadReply : AbstractFirmwareReply
    {        
        public StartUploadReply(IFirmwareCommand command, uint flashLoadAddress) : base(4, command.Kind)
        {
            FlashLoadAddress = flashLoadAddress;
        }

        private StartUploadReply(uint flashLoadAddress) : base(4, CommandKind.StartUpload)
        {
            FlashLoadAddress = flashLoadAddress;
        }

        public uint FlashLoadAddress
        {
            get;
            private set;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {         
            int currentOffSet = payloadSegment.Offset;
            // Writes the most significant byte first, so 0x12345678 becomes 12 34 56 78.
            payloadSegment.Array[currentOffSet++] = (byte)((FlashLoadAddress & 0xFF000000) >> 24);
            payloadSegment.Array[currentOffSet++] = (byte)((FlashLoadAddress & 0x00FF0000) >> 16);
            payloadSegment.Array[currentOffSet++] = (byte)((FlashLoadAddress & 0x0000FF00) >> 8);
            payloadSegment.Array[currentOffSet] = (byte)(FlashLoadAddress & 0x000000FF);
        }

        internal StartUploadReply Deserialize(ArraySegment<byte> payloadSegment)
        {
            int currentOffSet = payloadSegment.Offset;
            uint flashLoadAddress = payloadSegment.Array[currentOffSet++];

            // Shifts in the next three bytes: 12 34 56 78 builds 0x12, then 0x1234, then 0x123456,
            // then 0x12345678.
            for (int i = 0; i < 3; i++)
            {
                flashLoadAddress = ((flashLoadAddress << 8) + payloadSegment.Array[currentOffSet++]);
            }            

            return new StartUploadReply(flashLoadAddress);
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Sending the START PROGRAM ADDRESS reply ...\r\n");
            // The address prints in decimal, so 0x12345678 appears as 305419896.
            stringBuilder.Append("FlashLoadAddress : " + FlashLoadAddress + "\r\n");
            return stringBuilder.ToString();
        }
    }
}
