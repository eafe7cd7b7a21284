namespace UiPath.Connected.Updater.Core.Platform;

/// <summary>
/// Rollback strategy that does nothing.
/// </summary>
public sealed class NoFailedInstallRollback : IFailedInstallRollback
{
    /// <summary>
    /// Any reason passed in is ignored, so no rollback ever happens.
    /// </summary>
    public void RequestRollback(string reason)
    {
        // Intentionally empty.
    }
}
