/*
 * Reply carrying a device id byte followed by a fixed-length password. Both are written into the
 * payload segment and read back by Deserialize, and ToString renders a log line for the send.
 */
using System;
using System.Text;

namespace DeviceFirmwareUpdaterPC.Messages.Reply
{
    public class BootPasswordReply : AbstractFirmwareReply
    {
        public BootPasswordReply(byte deviceId, byte[] password) : base(Constants.BOOT_REPLY_ENCODING_LENGTH, CommandKind.BootPassword)
        {
            DeviceId = deviceId;
            Password = password;
        }

        public byte DeviceId { get; }
        public byte[] Password { get; }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
            var offset = payloadSegment.Offset;
            payloadSegment.Array[offset++] = DeviceId;
            // Copies exactly BOOT_PASSWORD_LENGTH bytes, so the array given to the constructor
            // must be at least that long.
            Array.Copy(Password, 0, payloadSegment.Array, offset, Constants.BOOT_PASSWORD_LENGTH);
        }

        /// <summary>
        /// An instance method, so an existing reply is needed to call it; it copies the password
        /// into a new buffer rather than keeping the segment's array.
        /// </summary>
        internal BootPasswordReply Deserialize(ArraySegment<byte> payloadSegment)
        {
            var offset = payloadSegment.Offset;
            var deviceId = payloadSegment.Array[offset++];
            var buffer = new byte[Constants.BOOT_PASSWORD_LENGTH];
            Array.Copy(payloadSegment.Array, offset, buffer, 0, Constants.BOOT_PASSWORD_LENGTH);
            return new BootPasswordReply(deviceId, buffer);
        }

        public override string ToString()
        {
            var sb = new StringBuilder("Sending the PASSWORD REPLY reply ...\r\n");
            sb.Append("Device : " + DeviceId + "\r\n");
            sb.Append("Password : " + Password + "\r\n");
            return sb.ToString();
        }
    }
}
