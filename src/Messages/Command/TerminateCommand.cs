/*
 * Represents the Terminate command, which has no payload. It declares length zero, writes nothing,
 * and Deserialize returns a new instance without reading the segment.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{   
    using System;
    using System.Text;

    public class TerminateCommand : AbstractFirmwareCommand
    {
        public TerminateCommand() : base(CommandKind.Terminate, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static TerminateCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new TerminateCommand();
        }

        public override string ToString()
        {
            // Log text only. It reports that the device sent terminate.
            StringBuilder stringBuilder = new StringBuilder("Received the TERMINATE command\r\n");
            return stringBuilder.ToString();
        }
    }
}
