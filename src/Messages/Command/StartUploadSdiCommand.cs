/*
 * Builds and parses the SDI variant of the start-upload command. It uses the same payload layout
 * as StartUploadCommand: version, revision, 16-bit big-endian maximum frame length, upgradable
 * flag, then the device id. Deserialize always derives ProgControl.MaxProgDataSize from the frame
 * length and stores it on the shared ManagerProperties. It then throws FirmwareCommandException if
 * that value exceeds Constants.MAX_PACKET_SIZE.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{          
    using System;
    using DeviceFirmwareUpdaterPC.Utilities;
    using Firmware;
    using Record;
    using System.Text;
    using Device;

    public class StartUploadSdiCommand : AbstractFirmwareCommand
    {
        public StartUploadRecord Record
        {
            get;
            private set;
        }

        /// <summary>
        /// The only constructor is private and is reached only from Deserialize with a new record,
        /// so Record is always set and ToString appends it without a null check.
        /// </summary>
        private StartUploadSdiCommand(StartUploadRecord record) : base(CommandKind.StartUploadSdi, GetEncodingLength(record))
        {
            Record = record;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
            // Unlike StartUploadCommand, there is no empty-payload shortcut, so a record is always
            // written.
            int currentOffSet = payloadSegment.Offset;
            payloadSegment.Array[currentOffSet++] = Record.BootCodeVersion.Version;
            payloadSegment.Array[currentOffSet++] = Record.BootCodeVersion.Revision;
            // High byte first; the frame length 1029 (0x0405) is written as 04 05.
            payloadSegment.Array[currentOffSet++] = (byte)((Record.MaxFrameLength & 0x0000FF00) >> 8);
            payloadSegment.Array[currentOffSet++] = (byte)(Record.MaxFrameLength & 0x000000FF);
            payloadSegment.Array[currentOffSet++] = Record.IsBootCodeUpgradable;

            uint arrayLen = (uint)Record.DeviceId.Length;
            for (int i = 0; i < arrayLen; i++)
            {
                payloadSegment.Array[currentOffSet++] = Record.DeviceId[i];
            }
        }

        internal static StartUploadSdiCommand Deserialize(ArraySegment<byte> payloadSegment, ManagerProperties managerProperties)
        {
            int currentOffSet = payloadSegment.Offset;

            byte version = payloadSegment.Array[currentOffSet++];
            byte revision = payloadSegment.Array[currentOffSet++];
            // Big-endian read with the high byte first, because the left operand is evaluated
            // before the right: 04 05 gives 1029.
            uint maxFrameLength = (uint)((payloadSegment.Array[currentOffSet++] << 8) + payloadSegment.Array[currentOffSet++]);
            byte isBootCodeUpgradable = payloadSegment.Array[currentOffSet++];

            // The device id takes every byte from here to the end of the backing array.
            uint arrayLen = (uint)(payloadSegment.Array.Length - currentOffSet);
            byte[] deviceId = new byte[arrayLen];
            for (int i = 0; i < arrayLen; i++)
            {
                deviceId[i] = payloadSegment.Array[currentOffSet++];
            }
            // No device-type test is made here; the size is always the frame length minus 5, so
            // 1029 gives 1024. A frame length under 5 wraps, so 3 gives 65534.
            ushort maxProgDataSize = (ushort)(maxFrameLength - 5);                        
            managerProperties.ProgControl.MaxProgDataSize = maxProgDataSize;
            // The oversized value is already stored on the properties when this throws.
            if (managerProperties.ProgControl.MaxProgDataSize > Constants.MAX_PACKET_SIZE)
            {
                throw new FirmwareCommandException("Maximum program data size error: device/PC = " + managerProperties.ProgControl.MaxProgDataSize + "/" + Constants.MAX_PACKET_SIZE);
            }
            return new StartUploadSdiCommand(new StartUploadRecord(version, revision, maxFrameLength, isBootCodeUpgradable, deviceId));
        }

        private static int GetEncodingLength(StartUploadRecord record)
        {
            // Five fixed header bytes plus the device id length.
            int encodingLength = 5;

            //StartUploadRecord
            if (record.DeviceId != null)
            {
                encodingLength += record.DeviceId.Length;
            }

            return encodingLength;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("Received the SDI START PROGRAM REQUEST command\r\n");
            stringBuilder.Append(Record.ToString());
            return stringBuilder.ToString();
        }        
    }
}
