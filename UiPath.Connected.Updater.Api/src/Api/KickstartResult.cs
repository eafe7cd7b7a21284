namespace UiPath.Connected.Updater.Api;

/// <summary>
/// What kickstart did (or did not) do on this host. Carried on every composed
/// <c>get_platform_status</c> response and on the
/// <c>triggerUpdate</c> IPC response. The single authoritative source for
/// platform topology — callers must use this rather than independently
/// reconstructing it from env vars and config.json.
/// </summary>
public enum KickstartResult
{
    /// <summary>
    /// Machine does not satisfy the 4-condition detection gate. Updater behaves as
    /// standard Windows: per-machine, attended.
    /// </summary>
    NotUsingConnectedPlatform,

    /// <summary>
    /// Machine passes detection, but HKCU marker is already correct — nothing for
    /// kickstart to do. The connected topology is active for this user.
    /// </summary>
    UsingConnectedPerMachine,

    /// <summary>
    /// Class 5 bootstrap fired this session: Machine Env Var + Scheduled Task are
    /// registered, engine spawned as a detached per-user child, per-user marker written.
    /// On sign-out the Scheduled Task re-engages per-user topology.
    /// </summary>
    KickstartedConnectedPerUser,

    /// <summary>
    /// Bootstrap was applicable but a prerequisite step failed (stale registry,
    /// ACL probe failed, engine spawn failed, etc.). Details in <c>Error</c>.
    /// </summary>
    FailedToKickstartConnectedPerUser,

    /// <summary>
    /// Kickstart re-fired with an updated engine path (UpdaterAppPath moved).
    /// Scheduled Task updated; per-machine marker intact.
    /// </summary>
    KickstartedConnectedPerMachine,

    /// <summary>
    /// Kickstart re-fired but an update step failed (e.g. Scheduled Task update
    /// failed). The Windows Service has <i>not</i> been stopped — retry on next
    /// ProductsChanged. Details in <c>Error</c>.
    /// </summary>
    FailedToKickstartConnectedPerMachine,

    /// <summary>
    /// macOS-only. The host satisfies the Connected Platform detection signal
    /// (<c>com.uipath.maestro.updater.plist</c> AND
    /// <c>com.uipath.uipath-service.updater.plist</c> both loaded in launchd) and
    /// therefore engages Connected Platform naturally on user login. Launchd owns
    /// the agent plists; no per-user marker or kickstart action is performed —
    /// kickstart returns immediately with this result. Portable
    /// <c>platform-startup.json</c> is still mirrored when the
    /// <c>UiPathMachineShared</c> directory is reachable.
    /// </summary>
    ManagedByLaunchd,
}
