/*
 * Empty-payload reply to a device-info request. The header carries the answered command's kind and
 * a zero length, so the serialized message is only the header.
 */
using System;
using System.Text;
using DeviceFirmwareUpdaterPC.Device;

namespace DeviceFirmwareUpdaterPC.Messages.Reply
{
    public class DeviceInfoReply : AbstractFirmwareReply
    {
        public DeviceInfoReply(IFirmwareCommand command) : base(0, command.Kind)
        {
        }

        private DeviceInfoReply() : base(0, CommandKind.DeviceInfo)
        {
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
        }

        /// <summary>
        /// Ignores both arguments and always returns a reply tied to CommandKind.DeviceInfo.
        /// </summary>
        internal DeviceInfoReply Deserialize(CommandKind associatedCommandKind, ArraySegment<byte> payloadSegment)
        {
            return new DeviceInfoReply();
        }

        public override string ToString()
        {
            var sb = new StringBuilder("Sending the DEVICE INFO reply ...\r\n");
            return sb.ToString();
        }
    }
}
