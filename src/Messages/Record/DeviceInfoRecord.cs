/*
 * Holds the device id and boot code version decoded from a DeviceInfo command, building the
 * BootCodeVersion from the version and revision bytes.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Record
{
    using System.Text;

    public class DeviceInfoRecord
    {
#pragma warning disable 169
        /// <summary>
        /// A public mutable field set to 3, the same byte count DeviceInfoCommand reads and writes.
        /// Nothing in this class reads it.
        /// </summary>
        public uint MinPayloadLength = 3;
#pragma warning restore 169

        public DeviceInfoRecord(byte deviceId, byte version, byte revision)
        {
            DeviceId = deviceId;
            BootCodeVersion = new BootCodeVersion(version, revision);
        }

        public byte DeviceId
        {
            get;
            private set;
        }

        public BootCodeVersion BootCodeVersion
        {
            get;
            private set;
        }

        public override string ToString()
        {
            StringBuilder msgStr = new StringBuilder("");
            // Prints the id as a number, not as a device name.
            msgStr.Append("Device Type : " + DeviceId + "\r\n");
            msgStr.Append("Boot code version : " + BootCodeVersion + "\r\n");
            return msgStr.ToString();
        }        
    }
}
