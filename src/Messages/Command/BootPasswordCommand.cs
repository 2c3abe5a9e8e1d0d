/*
 * Builds and parses the BootPassword command, whose payload carries a single device id byte. The
 * constructor declares the payload length to the base through GetEncodingLength, SerializePayload
 * writes the id at the segment offset, and Deserialize reads that byte back into a new record.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using System.Text;
    using Record;

    public class BootPasswordCommand : AbstractFirmwareCommand
    {
        public BootPasswordRecord Record
        {
            get;
            private set;
        }

        /// <summary>
        /// The declared payload length comes from Constants.BOOT_REPLY_ENCODING_LENGTH, not from
        /// the record, so the one id byte must fit inside that constant.
        /// </summary>
        public BootPasswordCommand(BootPasswordRecord record) : base(CommandKind.BootPassword, GetEncodingLength(record))
        {
            Record = record;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
            // Only the id byte at the offset is written here.
            payloadSegment.Array[payloadSegment.Offset] = Record.DeviceId;
        }

        internal static BootPasswordCommand Deserialize(ArraySegment<byte> payloadSegment)
        {
            return new BootPasswordCommand(new BootPasswordRecord(payloadSegment.Array[payloadSegment.Offset]));
        }

        /// <summary>
        /// The record argument is ignored, so every instance declares the same fixed length.
        /// </summary>
        private static int GetEncodingLength(BootPasswordRecord record)
        {            
            return Constants.BOOT_REPLY_ENCODING_LENGTH;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Received the PASSWORD REQUEST command\r\n");
            stringBuilder.Append("Attached device : " + Record + "\r\n");            
            return stringBuilder.ToString();
        }
    }
}
