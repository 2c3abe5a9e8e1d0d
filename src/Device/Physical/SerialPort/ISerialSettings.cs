/*
 * A read-only description of a serial link (name, speed, framing and flow control), using the
 * System.IO.Ports enums.
 */
using System.IO.Ports;

namespace DeviceFirmwareUpdaterPC.Device.Physical.SerialPort
{
    public interface ISerialSettings
    {
        string Name { get; }
        int BaudRate { get; }
        int DataBits { get; }
        StopBits StopBits { get; }
        Parity Parity { get; }
        Handshake HandShake { get; }
        bool DtrEnable { get; }
        bool RtsEnable { get; }
    }
}
