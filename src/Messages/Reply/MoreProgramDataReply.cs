/*
 * Sends a chunk of program data. The public constructor takes its kind from the command being
 * answered, plus a separate byte count. The private one, used by Deserialize, fixes the kind to
 * MoreProgramData and takes the length from the array.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Reply
{    
    using System;
    using System.Linq;
    using System.Text;

    public class MoreProgramDataReply : AbstractFirmwareReply
    {        
        /// <summary>
        /// The reply echoes command.Kind, so a null command throws NullReferenceException before
        /// the body runs.
        /// </summary>
        public MoreProgramDataReply(IFirmwareCommand command, byte[] programData, int programDataLength) : base(programDataLength, command.Kind)
        {
            ProgramData = programData;
        }        

        /// <summary>
        /// The length comes from the array itself, or zero when it is null.
        /// </summary>
        private MoreProgramDataReply(byte[] programData) : base(GetEncodingLength(programData), CommandKind.MoreProgramData)
        {
            ProgramData = programData;
        }

        public byte[] ProgramData
        {
            get;
            private set;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {            
            // Copies DataLength bytes, which for the public constructor is the caller's count, not
            // the buffer length.
            Array.Copy(ProgramData, 0, payloadSegment.Array, payloadSegment.Offset, DataLength);
        }

        internal MoreProgramDataReply Deserialize(ArraySegment<byte> payloadSegment)
        {
            // Copies the segment's Count bytes from its Offset.
            return new MoreProgramDataReply(payloadSegment.ToArray());
        }

        private static int GetEncodingLength(byte[] programData)
        {
            return programData != null ? programData.Length : 0;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Sending the PROGRAM DATA reply ...\r\n");

            if (ProgramData != null && ProgramData.Length > 0)
            {
                stringBuilder.Append("Program Data : \r\n");
                // The whole buffer is printed, including any bytes past DataLength.
                foreach (byte b in ProgramData)
                {
                    stringBuilder.Append(Utilities.Extension.ToHexStr(b, 4) + " ");
                }
                stringBuilder.Append("\r\n");
            }
            else
            {
                stringBuilder.Append("  No Program Data\r\n");
            }

            return stringBuilder.ToString();
        }        
    }
}
