/*
 * A payload-less reply logged as PROGRAM DONE. It is built with CommandKind.Unknown, so its kind
 * does not name the program-done step.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Reply
{
    using System;
    using System.Text;

    public class ProgramDataOkReply : AbstractFirmwareReply
    {
        public ProgramDataOkReply() : base(0, CommandKind.Unknown)
        {            
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Sending the PROGRAM DONE reply ...\r\n");
            return stringBuilder.ToString();
        }
    }
}
