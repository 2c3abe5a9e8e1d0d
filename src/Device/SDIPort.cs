using DeviceFirmwareUpdaterPC.Device.Physical.SerialPort;

namespace DeviceFirmwareUpdaterPC.Device
{
    /// <summary>
    /// Serial port operations such as open, close and miscellaneous operations applicable to SDI12 protocol.
    /// </summary>
    public class SDIPort : Port
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SDIPort"/> class.
        /// </summary>
        public SDIPort(int portNum) : base(portNum,new SerialSettings("COM" + portNum, Constants.SDI_BAUD_RATE)) { }

        #endregion
    }
}
