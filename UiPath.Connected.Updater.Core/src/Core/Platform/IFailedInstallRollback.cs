/*
 * Declares requesting a rollback, given a reason string for the failed install.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public interface IFailedInstallRollback
{
    void RequestRollback(string reason);
}
