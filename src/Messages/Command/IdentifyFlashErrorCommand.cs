/*
 * Represents the IdentifyFlashError command, which has no payload. The base gets length zero,
 * SerializePayload writes nothing, and Deserialize ignores the segment and returns a fresh
 * instance.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using System.Text;

    public class IdentifyFlashErrorCommand : AbstractFirmwareCommand
    {
        public IdentifyFlashErrorCommand() : base(CommandKind.IdentifyFlashError, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static IdentifyFlashErrorCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new IdentifyFlashErrorCommand();
        }

        public override string ToString()
        {
            // This text only describes the message for logging. It labels the command as the
            // flash-not-recognised report.
            StringBuilder stringBuilder = new StringBuilder("Received the FLASH NOT RECOGNISED REPORT command\r\n");
            return stringBuilder.ToString();
        }
    }
}
