/*
 * A firmware message that also reports which command kind it is.
 */
namespace DeviceFirmwareUpdaterPC.Messages
{
	public interface IFirmwareCommand : IFirmwareMessage
	{
        CommandKind Kind { get; }
	}
}
