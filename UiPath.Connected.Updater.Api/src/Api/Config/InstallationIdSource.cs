namespace UiPath.Connected.Updater.Api.Config;

/// <summary>
/// Observation of how the current install_installation_id was resolved during this session.
/// Surfaced on the UpdateCheckResponse wire format so callers can tell whether they are
/// seeing the stable, host-agnostic ID or still relying on the legacy hostname-derived
/// fallback.
/// Wire-stable: values serialize as their member name. Do not rename without coordinating
/// with all consumers.
/// </summary>
public enum InstallationIdSource
{
    /// <summary>Not yet resolved this session (or error state).</summary>
    NotResolved = 0,

    /// <summary>install_installation_id.txt loaded, or legacy registry value migrated to it (new stable source).</summary>
    StableFile = 1,

    /// <summary>install-id.txt matched the current hostname, or HKCU install ID matched hostname+path.</summary>
    CurrentHostnameLegacy = 2,

    /// <summary>install-id.txt loaded while shared-paths or HKCU resolution indicated a different hostname.</summary>
    OtherHostnameLegacy = 3,

    /// <summary>%ProgramData%\UiPath\Connected\install_installation_id.txt was absent.</summary>
    None = 4,

    /// <summary>Machine bootstrap was permitted, had to generate a new install ID, and persisted it under %ProgramData% (wire: <c>regenerated</c>). Consumers may treat as still referencing the stable machine-wide tree, but should expect downstream ID changes until later snapshots arrive.</summary>
    Regenerated = 5,

    AlreadyEstablished = 6,
}
