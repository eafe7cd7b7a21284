/*
 * Exposes two read-only strings, ZeusZeusUserMode and ZeusZeusServiceMode, for naming pipes.
 */
namespace UiPath.Connected.Updater.Communication;

public interface IPipeNameManager
{
	public string ZeusZeusUserMode { get; }
	public string ZeusZeusServiceMode { get; }
}
