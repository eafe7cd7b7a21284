/*
 * Declares a string key-value state store with plain and Try variants of add and remove, plus a
 * nullable load status, a save failure count and a key count. Alongside it, the file defines the
 * StateLoadStatus values and constant codes for installer and updater errors.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public interface IStateManager
{
    void AddKeyData(string key, string data);
    void RemoveKeyData(string key);
    bool TryAddKeyData(string key, string data);
    bool TryRemoveKeyData(string key);
    string GetKeyData(string key);
    void Uninstall();
    int SaveFailureCount { get; }
    StateLoadStatus? LoadStatus { get; }
    int KeyCount { get; }
}

public enum StateLoadStatus
{
    Loaded,
    Missing,
    RecoveredFromBackup,
    CorruptRecoveredFromBackup,
    Corrupt,
}

public static class LastUpdateErrorCodes
{
    public const string InstallerError = "INSTALLER_ERROR";

    public const string UpdaterError = "UPDATER_ERROR";
}
