/*
 * Launches the installer executable named McClane to install, uninstall or upgrade, or to update
 * the updater. Each Send method first resolves the executable for the given installer version and
 * checks its Authenticode signature. It then picks an argument builder by that version, builds the
 * arguments and starts the process. The install, uninstall and upgrade paths wait for the exit
 * code and map it to a SetupResult. Any exception on a path, including a failed signature check or
 * a version that cannot be compared, is logged and returned as Failed, or as false for the updater
 * update.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Common;
using UiPath.Connected.Updater.Core.Authenticode;
using UiPath.Connected.Updater.Core.Installation;
using UiPath.Connected.Updater.Core.Versioning;

namespace UiPath.Connected.Updater.Core.Communication;

internal class SetupCommunication(IInstallerInstaller instalerInstaller, IAuthenticode authenticode, ILogger<SetupCommunication> logger) : ISetupCommunication
{
    private readonly IInstallerInstaller _installerInstaller = instalerInstaller;
    private readonly IAuthenticode _authenticode = authenticode;
    private readonly ILogger<SetupCommunication> _logger = logger;

    private const string V2_MIN_INSTALLER_VERSION = "25.9.53";
    private const string V3_LAST_UNSUPPORTED_INSTALLER_VERSION = "26.4.19";
    private const string V4_MIN_INSTALLER_VERSION = "26.9.90";

    internal static string V4MinInstallerVersionForTests => V4_MIN_INSTALLER_VERSION;

    /// <summary>
    /// Acts only for a macOS, per-machine, interactive request; if the installer version is below
    /// 26.9.90 it returns a copy with Interactive false, leaving the caller's value unchanged.
    /// Example: version 26.4.19 on macOS with PerUser false and Interactive true installs silently,
    /// while 26.9.90 stays interactive. When TryCompare fails, the request is returned as given.
    /// </summary>
    internal static InstallCommandParameters ApplyPerMachineInteractiveGate(
        InstallCommandParameters parameters,
        string installerVersion,
        bool isMacOs,
        ILogger logger)
    {
        if (!isMacOs || parameters.PerUser || !parameters.Interactive)
        {
            return parameters;
        }

        if (VersionUtils.TryCompare(installerVersion, V4_MIN_INSTALLER_VERSION, out var result, logger) && result < 0)
        {
            logger.LogWarning(
                "Per-machine interactive install requested but Installer {Version} predates the macOS session launcher (< {Min}); installing silently",
                installerVersion,
                V4_MIN_INSTALLER_VERSION);
            return parameters with { Interactive = false };
        }

        return parameters;
    }

    /// <summary>
    /// Chooses by two comparisons: below 25.9.53 gives V1, from 25.9.53 up to and including 26.4.19
    /// gives V2, and anything above gives V3. Example: 26.4.19 compares equal to the second bound
    /// and gets V2, while 26.5.0 gets V3. A failed comparison throws, and each caller's catch turns
    /// that into a failure result.
    /// </summary>
    private ISetupArgsBuilder GetArgsBuilder(string installerVersion)
    {
        if (!VersionUtils.TryCompare(installerVersion, V2_MIN_INSTALLER_VERSION, out var result, _logger))
        {
            throw new InvalidOperationException();
        }

        if (result < 0)
        {
            return new SetupArgsBuilderV1();
        }

        if (!VersionUtils.TryCompare(installerVersion, V3_LAST_UNSUPPORTED_INSTALLER_VERSION, out result, _logger))
        {
            throw new InvalidOperationException();
        }

        return result <= 0 ? new SetupArgsBuilderV2() : new SetupArgsBuilderV3();
    }

    /// <summary>
    /// Starts the McClane process described by <paramref name="psa"/> and returns its exit
    /// code, or <c>null</c> when not waiting for completion.
    /// </summary>
    private async Task<InstallerExitCodes?> StartMcClane(ProcessStartInfo psa, bool waitForCompletion)
    {
        _logger.LogTrace("McClane args: {McClaneArguments}", psa.Arguments);
        // The using disposes only the Process handle when the method returns; a process started
        // without waiting keeps running.
        using var process = Process.Start(psa);

        if (!waitForCompletion)
        {
            return null;
        }

        // WaitForExit blocks, so it runs on a thread-pool thread and the caller awaits it instead.
        await Task.Run(process!.WaitForExit);
        var result = (InstallerExitCodes)process.ExitCode;
        if (result == InstallerExitCodes.Ok)
        {
            _logger.LogTrace("McClane exit code: {McClaneExitCode}", result);
        }
        else if (result is
                 InstallerExitCodes.UserPostponedUpgrade
                 or InstallerExitCodes.UpdateReady
                 or InstallerExitCodes.AsyncDownloadInProgress)
        {
            // These three codes are the ones SendUpgradeCommand maps to their own results, so they
            // are logged as information rather than as errors.
            _logger.LogInformation("McClane exit code: {McClaneExitCode}", result);
        }
        else
        {
            _logger.LogError("McClane exit code: {McClaneExitCode}", result);
        }

        return result;
    }

    public async Task<SetupResult> SendInstallCommand(InstallCommandParameters parameters, string installerVersion)
    {
        var result = SetupResult.Success;
        try
        {
            // The signature check runs before anything else, so an untrusted executable makes the
            // install return Failed and is never started.
            var mcClanePath = GetVerifiedMcClanePath(installerVersion);
            var effectiveParameters = ApplyPerMachineInteractiveGate(
                parameters,
                installerVersion,
                RuntimeInformation.IsOSPlatform(OSPlatform.OSX),
                _logger);

            var arguments = GetArgsBuilder(installerVersion).InstallCommand(effectiveParameters);
            var psa = new ProcessStartInfo(mcClanePath, arguments);
            var code = await StartMcClane(psa, true);
            // Only Ok counts as success here; UpdateReady, a postponement or any other code gives
            // InstallerFailed.
            result = code == InstallerExitCodes.Ok ? SetupResult.Success : SetupResult.InstallerFailed;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error sending install command to McClane");
            result = SetupResult.Failed;
        }

        return result;
    }

    public async Task<SetupResult> SendUninstallCommand(UninstallCommandParameters parameters, string installerVersion)
    {
        var result = SetupResult.Success;
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            var arguments = GetArgsBuilder(installerVersion).UninstallCommand(parameters);
            // Per-user uninstalls start the executable directly, and per-machine ones start it
            // through the shell.
            psa.UseShellExecute = !parameters.PerUser;
            psa.Arguments = arguments;
            var code = await StartMcClane(psa, true);
            result = code == InstallerExitCodes.Ok ? SetupResult.Success : SetupResult.InstallerFailed;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error sending uninstall command to McClane");
            result = SetupResult.Failed;
        }

        return result;
    }

    public Task<bool> SendUpdateUpdaterCommand(
        UpdateUpdaterCommandParameters parameters,
        string installerVersion)
    {
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            var arguments = GetArgsBuilder(installerVersion).UpdateUpdaterCommand(parameters);
            psa.Arguments = arguments;
            // The task is discarded, so this call does not wait for the updater update and never
            // observes its exit code; true is returned once the start has been attempted, whatever
            // happens to the process.
            _ = StartMcClane(psa, false);
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error sending update updater command to McClane");
            return Task.FromResult(false);
        }
    }

    public async Task<SetupResult> SendUpgradeCommand(UpgradeCommandParameters parameters, string installerVersion)
    {
        try
        {
            var psa = new ProcessStartInfo(GetVerifiedMcClanePath(installerVersion));
            var arguments = GetArgsBuilder(installerVersion).UpgradeCommand(parameters);
            psa.Arguments = arguments;
            var exitCode = await StartMcClane(psa, true);

            // Three non-Ok codes map to their own results before any other non-Ok code becomes
            // InstallerFailed; Ok falls through to Success after the try.
            if (exitCode == InstallerExitCodes.UserPostponedUpgrade)
            {
                return SetupResult.Delay;
            }

            if (exitCode == InstallerExitCodes.AsyncDownloadInProgress)
            {
                return SetupResult.AsyncDownload;
            }

            if (exitCode == InstallerExitCodes.UpdateReady)
            {
                return SetupResult.UpdateReady;
            }

            if (exitCode != InstallerExitCodes.Ok)
            {
                return SetupResult.InstallerFailed;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error sending upgrade command to McClane");
            return SetupResult.Failed;
        }

        return SetupResult.Success;
    }

    /// <summary>
    /// Resolves the McClane executable for <paramref name="installerVersion"/>, refusing to use
    /// any binary that is not Authenticode-signed by a trusted certificate. Called before every
    /// McClane launch.
    /// </summary>
    private string GetVerifiedMcClanePath(string installerVersion)
    {
        var mcClanePath = _installerInstaller.GetInstallerExecutableNameForVersion(installerVersion);
        _logger.LogTrace("McClane path: {McClanePath}", mcClanePath);
        VerifyExecutablePath(mcClanePath);
        return mcClanePath;
    }

    /// <summary>
    /// Throws <see cref="System.Security.SecurityException"/> unless <paramref name="path"/> is
    /// Authenticode-signed and trusted.
    /// </summary>
    private void VerifyExecutablePath(string path)
    {
        if (!_authenticode.IsSignedAndTrusted(path))
        {
            throw new System.Security.SecurityException($"Refusing to launch “{path}”: signature check failed.");
        }
    }
}
