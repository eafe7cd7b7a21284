/*
 * Holds a 30000 millisecond default wait, the same value IPipeClient.Start uses as its timeout
 * default.
 */
namespace UiPath.Connected.Updater.Communication;

public static class PipeConstants
{
	public const int DEFAULT_WAIT_TIME = 30000;
}
