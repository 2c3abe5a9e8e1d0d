/*
 * Represents the ProgramDataAddressError command, which has no payload. The base is given length
 * zero, SerializePayload is empty, and Deserialize ignores its segment and returns a new instance.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{
    using System;
    using System.Text;

    public class ProgramDataAddressErrorCommand : AbstractFirmwareCommand
    {
        public ProgramDataAddressErrorCommand() : base(CommandKind.ProgramDataAddressError, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static ProgramDataAddressErrorCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new ProgramDataAddressErrorCommand();
        }

        public override string ToString()
        {
            // Log text only. It names this as the program address error.
            StringBuilder stringBuilder = new StringBuilder("Received the PROGRAM ADDRESS ERROR command\r\n");
            return stringBuilder.ToString();
        }
    }
}
