namespace UiPath.Connected.Updater.Core.Platform;

/// <summary>
/// No-op failed-install rollback.
/// </summary>
public sealed class NoFailedInstallRollback : IFailedInstallRollback
{
    /// <summary>
    /// Requests are ignored and the reason is discarded.
    /// </summary>
    public void RequestRollback(string reason)
    {
    }
}
