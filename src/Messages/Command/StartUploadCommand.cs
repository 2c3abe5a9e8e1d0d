/*
 * Builds and parses the StartUpload command. Its payload is the boot code version byte, the
 * revision byte, a 16-bit big-endian maximum frame length, an upgradable flag, and a trailing
 * device id. Deserialize also writes ProgControl.MaxProgDataSize into the shared ManagerProperties
 * as a side effect. It throws FirmwareCommandException when that size exceeds
 * Constants.MAX_PACKET_SIZE. An empty payload is accepted and yields a command without a record.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Command
{    
    using System;
    using DeviceFirmwareUpdaterPC.Utilities;
    using Firmware;
    using Record;
    using System.Text;
    using Device;

    public class StartUploadCommand : AbstractFirmwareCommand
    {
        public StartUploadRecord Record
        {
            get;
            private set;
        }

        /// <summary>
        /// Private, so instances come only from Deserialize.
        /// </summary>
        private StartUploadCommand(StartUploadRecord record) : base(CommandKind.StartUpload, GetEncodingLength(record))
        {
            Record = record;
        }

        /// <summary>
        /// Used when the device sends an empty payload. Record stays null, and ToString skips it.
        /// </summary>
        private StartUploadCommand() : base(CommandKind.StartUpload, 0)
        {
            Record = null;
        }

        protected override void SerializePayload(ArraySegment<byte> payloadSegment)
        {
            // An empty payload, where the offset sits at the array end, writes nothing. This
            // matches the recordless form.
            if (payloadSegment.Array.Length == payloadSegment.Offset)
            {
                return;
            }

            int currentOffSet = payloadSegment.Offset;
            payloadSegment.Array[currentOffSet++] = Record.BootCodeVersion.Version;
            payloadSegment.Array[currentOffSet++] = Record.BootCodeVersion.Revision;
            // MaxFrameLength is written as two bytes, high byte first. For example, 1029 (0x0405)
            // becomes 04 05, and any bits above 16 are dropped.
            payloadSegment.Array[currentOffSet++] = (byte)((Record.MaxFrameLength & 0x0000FF00) >> 8);
            payloadSegment.Array[currentOffSet++] = (byte)(Record.MaxFrameLength & 0x000000FF);
            payloadSegment.Array[currentOffSet++] = Record.IsBootCodeUpgradable;

            // The device id fills the rest of the payload with no length prefix, so the reader
            // takes everything that remains.
            uint arrayLen = (uint)Record.DeviceId.Length;
            for (int i = 0; i < arrayLen; i++)
            {
                payloadSegment.Array[currentOffSet++] = Record.DeviceId[i];
            }
        }

        internal static StartUploadCommand Deserialize(ArraySegment<byte> payloadSegment, ManagerProperties managerProperties)
        {
            if (payloadSegment.Array.Length == payloadSegment.Offset)
            {
                // With no payload, the data size defaults to 0x400 (1024) bytes before the limit
                // check.
                managerProperties.ProgControl.MaxProgDataSize = 0x400;
                if (managerProperties.ProgControl.MaxProgDataSize > Constants.MAX_PACKET_SIZE)
                {
                    throw new FirmwareCommandException("Maximum program data size error: device/PC = " + managerProperties.ProgControl.MaxProgDataSize + "/" + Constants.MAX_PACKET_SIZE);
                }
                return new StartUploadCommand();
            }

            int currentOffSet = payloadSegment.Offset;

            byte version = payloadSegment.Array[currentOffSet++];
            byte revision = payloadSegment.Array[currentOffSet++];
            // Reads big-endian; C# evaluates the left operand first, so the high byte is read
            // first. Bytes 04 05 give (4 << 8) + 5 = 1029.
            uint maxFrameLength = (uint)((payloadSegment.Array[currentOffSet++] << 8) + payloadSegment.Array[currentOffSet++]);            
            byte isBootCodeUpgradable = payloadSegment.Array[currentOffSet++];

            // The device id length is everything from here to the end of the backing array.
            uint arrayLen = (uint)(payloadSegment.Array.Length - currentOffSet);
            byte[] deviceId = new byte[arrayLen];
            for (int i = 0; i < arrayLen; i++)
            {
                deviceId[i] = payloadSegment.Array[currentOffSet++];
            }

            // For the device type tested here, the data size is the frame length minus 5, so 1029
            // gives 1024; any other type gets a fixed 0x400. A frame length below 5 wraps in uint
            // arithmetic before the ushort cast, so 3 gives 65534, which then meets the limit
            // check.
            ushort maxProgDataSize = (managerProperties.SelectedDeviceType == DeviceType.AirTalk) ? (ushort)(maxFrameLength - 5) : (ushort)0x400;
            managerProperties.ProgControl.MaxProgDataSize = maxProgDataSize;
            // The check runs after the property is set, so an oversized value is already stored
            // when the exception is thrown.
            if (managerProperties.ProgControl.MaxProgDataSize > Constants.MAX_PACKET_SIZE)
            {
                throw new FirmwareCommandException("Maximum program data size error: device/PC = " + managerProperties.ProgControl.MaxProgDataSize + "/" + Constants.MAX_PACKET_SIZE);
            }
            return new StartUploadCommand(new StartUploadRecord(version, revision, maxFrameLength, isBootCodeUpgradable, deviceId));
        }

        private static int GetEncodingLength(StartUploadRecord record)
        {
            // Five fixed bytes: version, revision, two frame-length bytes and the flag, plus the
            // device id bytes.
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
            StringBuilder stringBuilder = new StringBuilder("Received the START PROGRAM REQUEST command\r\n");
            // Record is null only for the empty-payload form.
            if (Record != null)
            {
                stringBuilder.Append(Record.ToString());
            }
            return stringBuilder.ToString();
        }        
    }
}
