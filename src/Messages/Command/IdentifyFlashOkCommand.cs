/*
 * Represents the payload-less IdentifyFlashOk command. Its length is zero, serialization writes
 * nothing, and Deserialize returns a new instance whatever the segment holds.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{
    using System;
    using System.Text;

    public class IdentifyFlashOkCommand : AbstractFirmwareCommand
    {
        public IdentifyFlashOkCommand() : base(CommandKind.IdentifyFlashOk, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static IdentifyFlashOkCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new IdentifyFlashOkCommand();
        }

        public override string ToString()
        {
            // Log text only. It reports the flash as recognised.
            StringBuilder stringBuilder = new StringBuilder("Received the FLASH RECOGNISED REPORT command\r\n");
            return stringBuilder.ToString();
        }
    }
}
