/*
 * Carries a device id and boot code version as the three-byte DeviceInfo command. SerializePayload
 * and Deserialize use the same order (device id, version, revision), so bytes written by one are
 * read back unchanged by the other.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using System.Text;
    using Record;

    public class DeviceInfoCommand : AbstractFirmwareCommand
    {
        public DeviceInfoRecord Record
        {
            get;
            private set;
        }

        public DeviceInfoCommand(DeviceInfoRecord record) : base(CommandKind.DeviceInfo, GetEncodingLength(record))
        {
            Record = record;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
            // Layout is byte 0 device id, byte 1 version, byte 2 revision; for example, id 7 with
            // version 2.1 is written as 07 02 01.
            int currentOffset = payloadSegment.Offset;
            payloadSegment.Array[currentOffset++] = Record.DeviceId;
            payloadSegment.Array[currentOffset++] = Record.BootCodeVersion.Version;
            payloadSegment.Array[currentOffset] = Record.BootCodeVersion.Revision;
        }

        internal static DeviceInfoCommand Deserialize(ArraySegment<byte> payloadSegment)
        {
            int currentOffset = payloadSegment.Offset;
            byte deviceId = payloadSegment.Array[currentOffset++];
            byte version = payloadSegment.Array[currentOffset++];
            // No length check is made, so the caller must supply at least three bytes from the
            // offset.
            byte revision = payloadSegment.Array[currentOffset];            
            return new DeviceInfoCommand(new DeviceInfoRecord(deviceId, version, revision));
        }

        private static int GetEncodingLength(DeviceInfoRecord record)
        {
            // Fixed at three to match the three bytes written and read above. The record argument
            // is not used.
            return 3;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Received the DEVICE INFO command\r\n");
            // The id prints as its raw number, and the version prints as version.revision through
            // BootCodeVersion.ToString.
            stringBuilder.Append("Attached device : " + Record.DeviceId + "\r\n");
            stringBuilder.Append("Boot code firmware version : " + Record.BootCodeVersion + "\r\n");
            return stringBuilder.ToString();
        }
    }
}
