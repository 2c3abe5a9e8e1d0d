/*
 * Each value is the single byte that identifies a command on the wire. Most are printable ASCII
 * characters, while Terminate and FrameAck are 0x80 and 0x81. Protocol casts each received byte
 * straight to this type.
 */
namespace DeviceFirmwareUpdaterPC.Messages
{
    public enum CommandKind
    {
        StartUpload = (byte)'>',
        StartUploadSdi = (byte)'1',
        MoreProgramData = (byte)':',
        ProgramDataOk = (byte)';',
        IdentifyFlashOk = (byte)'8',
        DeviceInfo = (byte)'/',
        BootPassword = (byte)'0',
        ProgramDataError = (byte)'<',
        ProgramDataVerifyError = (byte)'7',
        ProgramDataChecksumError = (byte)'3',
        ProgramDataRetry = (byte)'2',
        ProgramDataAddressError = (byte)'5',
        IdentifyFlashError = (byte)'9',
        Unknown = (byte)'6',
        Terminate = (byte)0x80,
        LastProgramData = (byte)'=',
        FrameAck = 0x81,
    }
}
