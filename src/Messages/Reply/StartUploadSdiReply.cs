/*
 * A payload-less reply to the SDI start request. It is built with CommandKind.StartUpload rather
 * than StartUploadSdi, and Deserialize ignores its segment and returns a new empty reply.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Reply
{
    using System;
    using System.Text;

    public class StartUploadSdiReply : AbstractFirmwareReply
    { 
        public StartUploadSdiReply() : base(0, CommandKind.StartUpload)
        {            
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
        }

        internal StartUploadSdiReply Deserialize(ArraySegment<byte> payloadSegment)
        {       
            return new StartUploadSdiReply();
        }

        public override string ToString()
        {
            // Log text only. No address is sent or printed.
            StringBuilder stringBuilder = new StringBuilder("Sending the SDI START PROGRAM ADDRESS reply ...\r\n");
            return stringBuilder.ToString();
        }
    }
}
