/*
 * Declares a check for processes running from a directory, returning the check's success and the
 * running flag separately.
 */
namespace UiPath.Connected.Updater.Core.Installation;

public interface IRunningProcessProbe
{
    bool TryAnyRunningFrom(string directory, out bool running);
}
