/*
 * Represents the payload-less ProgramDataError command. It declares length zero, writes no bytes,
 * and returns a new instance from Deserialize regardless of input.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{
    using System;
    using System.Text;

    public class ProgramDataErrorCommand : AbstractFirmwareCommand
    {
        public ProgramDataErrorCommand() : base(CommandKind.ProgramDataError, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static ProgramDataErrorCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new ProgramDataErrorCommand();
        }

        public override string ToString()
        {
            // The log text speaks of an unrecognised flash device, not of the ProgramDataError
            // kind.
            StringBuilder stringBuilder = new StringBuilder("Received the FLASH DEVICE NOT RECOGNIZED command\r\n");
            return stringBuilder.ToString();
        }
    }
}
