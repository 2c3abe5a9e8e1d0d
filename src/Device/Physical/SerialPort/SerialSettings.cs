/*
 * Only the name and baud rate are variable, stored by the constructor as given without checks.
 * Every other setting is fixed: 8 data bits, one stop bit, no parity, no handshaking, and DTR and
 * RTS off.
 */
using System.IO.Ports;

namespace DeviceFirmwareUpdaterPC.Device.Physical.SerialPort
{
    public class SerialSettings : ISerialSettings
    {
        public string Name { get; private set; }
        public int BaudRate { get; private set; }
        public int DataBits => 8;
        public StopBits StopBits => StopBits.One;
        public Parity Parity => Parity.None;
        public Handshake HandShake => Handshake.None;
        public bool DtrEnable => false;
        public bool RtsEnable => false; 

        public SerialSettings(string name,                        
                              int baudRate)
        {
            Name = name;
            BaudRate = baudRate;
        }
    }
}
