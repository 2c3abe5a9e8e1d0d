using DeviceFirmwareUpdaterPC.Device.Physical.SerialPort;

namespace DeviceFirmwareUpdaterPC.Device
{
    /// <summary>
    /// Same port behaviour as the base class at 115200 baud, and always created with firmware
    /// update enabled.
    /// </summary>
    public class RVT2Port : Port
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:RVT2Port"/> class.
        /// </summary>
        public RVT2Port(int portNum) : base(portNum, new SerialSettings("COM" + portNum, Constants.RVT2_BAUD_RATE)) { }

        #endregion
    }
}
