/*
 * Builds the payload-less FrameAck reply. Deserialize is an instance method that ignores both of
 * its arguments and returns a new reply.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Reply
{
    using System;

    public class FrameAckReply : AbstractFirmwareReply
    {
        /// <summary>
        /// The base takes the length first and the kind second, the reverse of the command classes.
        /// </summary>
        public FrameAckReply() : base(0, CommandKind.FrameAck)
        {
            
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal FrameAckReply Deserialize(CommandKind associatedCommandKind, ArraySegment<byte> payloadSegment)
        {            
            return new FrameAckReply();
        }

        public override string ToString()
        {
            return "Sending the ACK reply\r\n";
        }
    }
}
