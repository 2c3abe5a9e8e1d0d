/*
 * Serialize yields the bytes Protocol wraps in a PacketFormat and writes; replies also name an
 * associated command kind.
 */
namespace DeviceFirmwareUpdaterPC.Messages
{

    public interface IFirmwareMessage
    {
        int DataLength { get; }
        byte[] Serialize();
    }


    public interface IFirmwareReply : IFirmwareMessage
    {
        CommandKind AssociatedKind { get; }
    }
}
