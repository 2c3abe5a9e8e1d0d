/*
 * Sends the final chunk of program data under the LastProgramData kind. The caller passes the
 * buffer and the count of bytes to send separately, so the buffer may be larger than the data that
 * is sent.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Reply
{
    using System;
    using System.Text;

    public class LastProgramDataReply : AbstractFirmwareReply
    {
        /// <summary>
        /// programDataLength, not programData.Length, becomes the declared payload length.
        /// </summary>
        public LastProgramDataReply(byte[] programData, int programDataLength) : base(programDataLength, CommandKind.LastProgramData)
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
            // Copies DataLength bytes, the length given to the constructor, so it must not exceed
            // the buffer.
            Array.Copy(ProgramData, 0, payloadSegment.Array, payloadSegment.Offset, DataLength);            
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Sending the LAST PROGRAM DATA reply ...\r\n");

            if (ProgramData != null && ProgramData.Length > 0)
            {
                stringBuilder.Append("Program Data : \r\n");
                // ToString dumps the whole buffer, so bytes beyond DataLength also appear in the
                // log.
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
