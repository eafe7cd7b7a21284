using System.Linq;

namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// Outcome of loading the state file.
/// </summary>
public enum StateLoadStatus
{
    // Loaded from the primary state file.
    Loaded,
    // No state on disk.
    Missing,
    // Loaded from the backup.
    RecoveredFromBackup,
    // Primary state was corrupt; loaded from the backup instead.
    CorruptRecoveredFromBackup,
    // Both primary and backup failed.
    Corrupt
}
