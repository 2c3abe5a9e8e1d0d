/*
 * Stores a device id byte and a name made by casting that byte to Utilities.DeviceType. An id with
 * no matching enum member yields its number as text.
 */
namespace DeviceFirmwareUpdaterPC.Messages.Record
{
    public class BootPasswordRecord
    {        
        public BootPasswordRecord(byte deviceId)
        {
            DeviceId = deviceId;
            DeviceIdStr = ((Utilities.DeviceType)deviceId).ToString();
        }

        public byte DeviceId
        {
            get;
            private set;
        }

        public string DeviceIdStr
        {
            get;
            private set;
        }
    }
}
