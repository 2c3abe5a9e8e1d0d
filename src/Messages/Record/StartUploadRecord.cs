/*
 * Holds the fields of a start-upload payload and derives DeviceIdStr by decoding the device id
 * bytes as ASCII and upper-casing the result.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Record
{
    using System.Text;

    public class StartUploadRecord
    {        
        public StartUploadRecord(byte version, byte revision, uint maxFrameLength, byte isBootCodeUpgradable, byte[] deviceId)
        {
            BootCodeVersion = new BootCodeVersion(version, revision);
            MaxFrameLength = maxFrameLength;
            IsBootCodeUpgradable = isBootCodeUpgradable;
            DeviceId = deviceId;            
            // Only the last byte is checked. One trailing zero is dropped before decoding, so the
            // bytes 'a', 'b', 0 give "AB", while zeros earlier in the array stay in the string.
            int byteLen = DeviceId.Length;
            if (DeviceId[DeviceId.Length - 1] == 0)
            {
                byteLen = DeviceId.Length - 1;
            }
            DeviceIdStr = Encoding.ASCII.GetString(DeviceId, 0, byteLen).ToUpper();
        }

        public BootCodeVersion BootCodeVersion
        {
            get;
            private set;
        }

        public uint MaxFrameLength
        {
            get;
            private set;
        }

        public byte IsBootCodeUpgradable
        {
            get;
            private set;
        }

        public byte[] DeviceId
        {
            get;
            private set;
        }

        public string DeviceIdStr
        {
            get;
            private set;
        }

        public override string ToString()
        {
            StringBuilder msgStr = new StringBuilder("");
            msgStr.Append("Attached device : " + DeviceIdStr + "\r\n");
            msgStr.Append("Boot code version : " + BootCodeVersion + "\r\n");
            msgStr.Append("Maximum frame length : " + MaxFrameLength + "\r\n");
            // The flag prints True only when it is exactly 1; any other value, including 2, prints
            // False.
            msgStr.Append("Is boot code upgradeable? : " + ((IsBootCodeUpgradable == 1) ? true : false).ToString() + "\r\n");
            return msgStr.ToString();
        }        
    }
}
