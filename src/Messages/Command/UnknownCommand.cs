/*
 * Represents a command of kind Unknown with no payload. The base gets length zero,
 * SerializePayload writes nothing, and Deserialize returns a fresh instance whatever the segment
 * contains.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using System.Text;

    public class UnknownCommand : AbstractFirmwareCommand
    {     
        public UnknownCommand() : base(CommandKind.Unknown, 0)
        {            
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {                    
        }

        internal static UnknownCommand Deserialize(ArraySegment<byte> payloadSegment)
        {          
            return new UnknownCommand();
        }

        public override string ToString()
        {
            // Log text only. It carries no detail about the bytes that were received.
            StringBuilder stringBuilder = new StringBuilder("Received the UNKNOWN command\r\n");
            return stringBuilder.ToString();
        }
    }
}
