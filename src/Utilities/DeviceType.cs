/*
 * Identifies the connected device family; Protocol discards transmit echoes only for SDI.
 */
namespace DeviceFirmwareUpdaterPC.Utilities
{
    public enum DeviceType
    {
        GOES,
        SDI,
        TX312,
        AirTalk,
        Ubicom,
        Undefined
    }
}
