/*
 * Declares requesting a rollback, giving a reason string.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public interface IFailedInstallRollback
{
    void RequestRollback(string reason);
}
