/*
 * Declares ensuring processes are killed for a given installer version.
 */
namespace UiPath.Connected.Updater.Core.MopNinja;

public interface IMopNinja
{
    Task EnsureProcessesKilled(string installerVersion);
}
