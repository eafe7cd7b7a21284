#nullable enable

namespace UiPath.Connected.Updater.Shared;

/// <summary>
/// Local exit codes produced by the updater itself.
/// </summary>
public static class UpdaterLocalExitCodes
{
    /// <summary>The installer reported an error.</summary>
    public const int INSTALLER_ERROR = 80;

    /// <summary>The install did not finish in time.</summary>
    public const int INSTALL_TIMEOUT = 81;

    /// <summary>A first install is still pending.</summary>
    public const int FIRST_INSTALL_PENDING = 82;

    /// <summary>The engine is busy.</summary>
    public const int ENGINE_BUSY_PROBE = 83;
}
