/*
 * Three small enumerations classify the firmware image, the device model and the protocol variant;
 * the first two end with Undefined.
 */
namespace DeviceFirmwareUpdaterPC.Utilities
{
	public enum FirmwareType
	{
        Boot,
		App,
		Undefined
	}

    public enum ModelType
    {
        AirTalk,
        SDIAM,
        SDIRADAR,
        G5,
        DigiBP,
		G6,
        Ubicom,
        Undefined
    }

	public enum ProtocolType
	{
		Standard,
		Enhanced
	}
}
