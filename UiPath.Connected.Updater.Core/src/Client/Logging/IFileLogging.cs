/*
 * Declares starting file logging, with an optional nullable per-user flag.
 */
namespace UiPath.Connected.Updater.Client.Logging;

public interface IFileLogging
{
    void Start(bool? perUser = null);
}
