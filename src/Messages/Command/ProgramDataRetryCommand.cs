/*
 * Represents the payload-less ProgramDataRetry command. The base gets length zero, nothing is
 * serialized, and Deserialize returns a fresh instance.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{
    using System;
    using System.Text;

    public class ProgramDataRetryCommand : AbstractFirmwareCommand
    {
        public ProgramDataRetryCommand() : base(CommandKind.ProgramDataRetry, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static ProgramDataRetryCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new ProgramDataRetryCommand();
        }

        public override string ToString()
        {
            // Log text only. It reports that the device asked for a retry.
            StringBuilder stringBuilder = new StringBuilder("Received the RETRY command\r\n");
            return stringBuilder.ToString();
        }
    }
}
