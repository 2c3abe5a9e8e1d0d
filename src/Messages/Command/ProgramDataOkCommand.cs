namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using System.Text;

    /// <summary>
    /// Represents the ProgramDataOk command, which has no payload. Length is zero, serialization
    /// writes nothing, and Deserialize returns a new instance without reading the segment.
    /// </summary>
    public class ProgramDataOkCommand : AbstractFirmwareCommand
    {
        public ProgramDataOkCommand() : base(CommandKind.ProgramDataOk, 0)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
        }

        internal static ProgramDataOkCommand Deserialize(ArraySegment<byte> payloadSegment)
        {            
            return new ProgramDataOkCommand();
        }

        public override string ToString()
        {
            // Log text only. It reports the program step as done.
            StringBuilder stringBuilder = new StringBuilder("Received the PROGRAM DONE command\r\n");
            return stringBuilder.ToString();
        }
    }
}
