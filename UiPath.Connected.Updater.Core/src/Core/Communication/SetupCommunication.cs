/*
 * Drives the installer executable, called McClane here, as a child process for install, uninstall,
 * upgrade and updater-update requests. Each Send method resolves the executable for the given
 * installer version and stops unless IAuthenticode reports it signed and trusted. It then picks an
 * argument builder by version, applies macOS-only adjustments and launches through StartMcClane.
 * Waited launches record their exit code in LastInstallerExitCode and map it to a SetupResult.
 * Exceptions reaching a Send method's catch are logged and become SetupResult.Failed, or false for
 * the updater update.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Common;
using UiPath.Connected.Updater.Core.Authenticode;
using UiPath.Connected.Updater.Core.Installation;
using UiPath.Connected.Updater.Core.Versioning;

namespace UiPath.Connected.Updater.Core.Communication;

internal class SetupCommunication : ISetupCommunication
{
    private readonly IInstallerInstaller _installerInstaller;
    private readonly IAuthenticode _authenticode;
    private readonly ILogger<SetupCommunication> _logger;

    /// <summary>
    /// V2_MIN and V3_LAST choose the argument builder in GetArgsBuilder, while V4_MIN only gates
    /// interactive per-machine installs on macOS.
    /// </summary>
    private const string V2_MIN_INSTALLER_VERSION = "25.9.53";
    private const string V3_LAST_UNSUPPORTED_INSTALLER_VERSION = "26.4.19";
    private const string V4_MIN_INSTALLER_VERSION = "26.9.90";

    /// <summary>
    /// Env var the updater sets only on macOS to enable the upgrade-result
    /// notification.
    /// </summary>
    internal const string NotifyUpgradeResultEnvVar = "UIPATH_CP_UPGRADE_NOTIFY_RESULT";

    public SetupCommunication(IInstallerInstaller instalerInstaller, IAuthenticode authenticode, ILogger<SetupCommunication> logger)
    {
        _installerInstaller = instalerInstaller;
        _authenticode = authenticode;
        _logger = logger;
    }

    internal static string V4MinInstallerVersionForTests => V4_MIN_INSTALLER_VERSION;

    /// <summary>
    /// Forces silent dispatch on macOS for per-machine installs that target an
    /// installer older than <see cref="V4_MIN_INSTALLER_VERSION"/>.
    /// </summary>
    internal static InstallCommandParameters ApplyPerMachineInteractiveGate(
        InstallCommandParameters parameters,
        string installerVersion,
        bool isMacOs,
        ILogger logger)
    {
        // Only an interactive per-machine request on macOS can be changed; every other combination
        // passes through untouched.
        if (!isMacOs || parameters.PerUser || !parameters.Interactive)
        {
            return parameters;
        }

        // An installer version that cannot be compared also leaves the request unchanged. Example:
        // on macOS, a per-machine interactive install with installer "26.4.19" compares below
        // "26.9.90", so it proceeds silently.
        if (!VersionUtils.TryCompare(installerVersion, V4_MIN_INSTALLER_VERSION, out var cmp, logger) || cmp >= 0)
        {
            return parameters;
        }

        logger.LogWarning(
            "Per-machine interactive install requested but Installer {Version} predates the macOS session launcher (< {Min}); installing silently",
            installerVersion, V4_MIN_INSTALLER_VERSION);
        // The with expression yields a copy, so the caller's parameters keep Interactive set.
        return parameters with { Interactive = false };
    }

    /// <summary>
    /// On macOS, when a result notification is requested, launches the installer
    /// directly (<c>UseShellExecute=false</c>) so that the notification env var
    /// reaches the process.
    /// </summary>
    internal static void ApplyNotifyResult(ProcessStartInfo psa, UpgradeCommandParameters parameters, bool isMacOs)
    {
        if (!isMacOs || !parameters.NotifyResult)
        {
            return;
        }

        psa.UseShellExecute = false;
        // Env var propagates the notify signal without adding a CLI switch.
        psa.Environment[NotifyUpgradeResultEnvVar] = "1";
    }

    /// <summary>
    /// Maps the installer version to an argument format: below "25.9.53" uses V1, "25.9.53" through
    /// "26.4.19" inclusive uses V2, and anything newer uses V3. Example: "26.4.19" compares at or
    /// above the V2 minimum and equal to the V3 bound, so it gets V2. A version that cannot be
    /// compared throws InvalidOperationException, which the Send methods catch as a failure.
    /// </summary>
    private ISetupArgsBuilder GetArgsBuilder(string installerVersion)
    {
        if (!VersionUtils.TryCompare(installerVersion, V2_MIN_INSTALLER_VERSION, out var comparison, _logger))
        {
            throw new InvalidOperationException();
        }

        if (comparison < 0)
        {
            return new SetupArgsBuilderV1();
        }

        if (!VersionUtils.TryCompare(installerVersion, V3_LAST_UNSUPPORTED_INSTALLER_VERSION, out comparison, _logger))
        {
            throw new InvalidOperationException();
        }

        return comparison <= 0 ? new SetupArgsBuilderV2() : new SetupArgsBuilderV3();
    }

    /// <summary>
    /// Exit code of the most recent waited launch; it is null before any waited launch, while one
    /// is in flight, and when the process failed to start.
    /// </summary>
    public InstallerExitCodes? LastInstallerExitCode { get; private set; } = null;

    private async Task<InstallerExitCodes?> StartMcClane(ProcessStartInfo psa, bool waitForCompletion)
    {
        _logger.LogTrace("McClane args: {McClaneArguments}", psa.Arguments);

        if (waitForCompletion)
        {
            // Resetting before the launch keeps a failed or missing start from leaving a previous
            // run's code visible.
            LastInstallerExitCode = null;
        }

        Process? process = Process.Start(psa);

        try
        {
            // Process.Start can return null without throwing; that case, like any unwaited launch,
            // skips the wait and the method returns null.
            if (waitForCompletion && process is not null)
            {
                // Run.Setup PerUser(true) launches an Elevated McClane and exits in the order of ms, so the wait is non-blocking.
                await Task.Run(process.WaitForExit);
                var exitCode = (InstallerExitCodes)process.ExitCode;
                LastInstallerExitCode = exitCode;

                if (exitCode == InstallerExitCodes.Success)
                {
                    _logger.LogTrace("McClane exit code: {McClaneExitCode}", exitCode);
                }
                else
                {
                    // The delayed, waiting-restart and deferred codes are expected non-success
                    // outcomes and are logged as information; any other code is logged as an
                    // error.
                    switch (exitCode)
                    {
                        case InstallerExitCodes.Delayed:
                        // WAITING_RESTART responsibility is on the caller
                        case InstallerExitCodes.WaitingRestart:
                        case InstallerExitCodes.Deferred:
                        case InstallerExitCodes.DeferredNobodyPresent:
                            _logger.LogInformation("McClane exit code: {McClaneExitCode}", exitCode);
                            break;
                        default:
                            _logger.LogError("McClane exit code: {McClaneExitCode}", exitCode);
                            break;
                    }
                }

                return exitCode;
            }
        }
        finally
        {
            // Disposing releases only this object's handle to the process; an unwaited installer
            // keeps running.
            process?.Dispose();
        }

        return null;
    }

    public async Task<SetupResult> SendInstallCommand(InstallCommandParameters parameters, string installerVersion)
    {
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            // The macOS gate runs before argument building, so the builder sees the possibly
            // lowered Interactive flag.
            var effective = ApplyPerMachineInteractiveGate(parameters, installerVersion, RuntimeInformation.IsOSPlatform(OSPlatform.OSX), _logger);
            var mcClaneArguments = GetArgsBuilder(installerVersion).InstallCommand(effective);
            psa.Arguments = mcClaneArguments;

            var exitCode = await StartMcClane(psa, true);

            // A null exit code, from a process that never started, also counts as InstallerFailed.
            return exitCode == InstallerExitCodes.Success ? SetupResult.Success : SetupResult.InstallerFailed;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error sending install command to McClane");
            return SetupResult.Failed;
        }
    }

    public async Task<SetupResult> SendUninstallCommand(UninstallCommandParameters parameters, string installerVersion)
    {
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            var mcClaneArguments = GetArgsBuilder(installerVersion).UninstallCommand(parameters);
            // Per-machine uninstalls are launched through the shell, per-user ones directly.
            psa.UseShellExecute = !parameters.PerUser;
            psa.Arguments = mcClaneArguments;

            var exitCode = await StartMcClane(psa, true);

            return exitCode == InstallerExitCodes.Success ? SetupResult.Success : SetupResult.InstallerFailed;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error sending uninstall command to McClane");
            return SetupResult.Failed;
        }
    }

    public Task<bool> SendUpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters, string installerVersion)
    {
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            var mcClaneArguments = GetArgsBuilder(installerVersion).UpdateUpdaterCommand(parameters);
            psa.Arguments = mcClaneArguments;
            // Not waited: true is returned without observing the launch outcome, and no exit code
            // is recorded, so LastInstallerExitCode keeps its previous value.
            StartMcClane(psa, false);
            return Task.FromResult(true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error sending update updater command to McClane");
            return Task.FromResult(false);
        }
    }
    public async Task<SetupResult> SendUpgradeCommand(UpgradeCommandParameters parameters, string installerVersion)
    {
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            var mcClaneArguments = GetArgsBuilder(installerVersion).UpgradeCommand(parameters);
            psa.Arguments = mcClaneArguments;

            ApplyNotifyResult(psa, parameters, RuntimeInformation.IsOSPlatform(OSPlatform.OSX));

            var exitCode = await StartMcClane(psa, true);

            // Each delay, deferral and restart exit code maps to its own SetupResult; Success
            // falls through to the final return, while any other code, or null, becomes
            // InstallerFailed.
            if (exitCode == InstallerExitCodes.Delayed) return SetupResult.Delay;

            if (exitCode == InstallerExitCodes.Deferred) return SetupResult.AsyncDownload;

            if (exitCode == InstallerExitCodes.WaitingRestart) return SetupResult.UpdateReady;

            if (exitCode == InstallerExitCodes.DeferredNobodyPresent) return SetupResult.DeferredNobodyPresent;

            if (exitCode != InstallerExitCodes.Success) return SetupResult.InstallerFailed;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error sending upgrade command to McClane");
            return SetupResult.Failed;
        }

        return SetupResult.Success;
    }

    private string GetVerifiedMcClanePath(string installerVersion)
    {
        var mcCLanePath = _installerInstaller.GetInstallerExecutableNameForVersion(installerVersion);
        _logger.LogTrace("McClane path: {McClanePath}", mcCLanePath);
        // Verification happens before any arguments are built or a process is started; the
        // SecurityException it throws is caught by the calling Send method and reported as a
        // failure.
        VerifyExecutablePath(mcCLanePath);
        return mcCLanePath;
    }

    private void VerifyExecutablePath(string path)
    {
        if (!_authenticode.IsSignedAndTrusted(path))
        {
            throw new SecurityException($"Refusing to launch “{path}”: signature check failed.");
        }
    }
}
