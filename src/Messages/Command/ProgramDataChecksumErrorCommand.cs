/*
 * Represents the ProgramDataChecksumError command, which has no payload. The declared length is
 * zero, nothing is written, and Deserialize builds a fresh instance without reading the segment.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{
    using System;
    using System.Text;

    public class ProgramDataChecksumErrorCommand : AbstractFirmwareCommand
    {
        public ProgramDataChecksumErrorCommand() : base(CommandKind.ProgramDataChecksumError, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static ProgramDataChecksumErrorCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new ProgramDataChecksumErrorCommand();
        }
        
        public override string ToString()
        {
            // Log text only. It reports the checksum error.
            StringBuilder stringBuilder = new StringBuilder("Received the CHECKSUM ERROR command\r\n");
            return stringBuilder.ToString();
        }
    }
}
