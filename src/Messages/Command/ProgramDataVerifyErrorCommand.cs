/*
 * Represents the ProgramDataVerifyError command, which has no payload. It declares length zero,
 * SerializePayload is empty, and Deserialize ignores the segment and returns a new instance.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{
    using System;
    using System.Text;

    public class ProgramDataVerifyErrorCommand : AbstractFirmwareCommand
    {
        public ProgramDataVerifyErrorCommand() : base(CommandKind.ProgramDataVerifyError, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static ProgramDataVerifyErrorCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new ProgramDataVerifyErrorCommand();
        }

        public override string ToString()
        {
            // Log text only. It reports that the flash device failed verification.
            StringBuilder stringBuilder = new StringBuilder("Received the FLASH DEVICE FAILED VERIFICATION command\r\n");
            return stringBuilder.ToString();
        }
    }
}
