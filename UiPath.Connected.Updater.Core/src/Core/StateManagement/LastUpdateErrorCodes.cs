namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// Codes for the last update attempt.
/// </summary>
public static class LastUpdateErrorCodes
{
    /// <summary>
    /// The installer reported the failure.
    /// </summary>
    public const string InstallerError = "INSTALLER_ERROR";

    /// <summary>
    /// Any other failure.
    /// </summary>
    public const string UpdaterError = "UPDATER_ERROR";
}
