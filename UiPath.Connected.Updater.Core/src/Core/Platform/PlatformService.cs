using System.Diagnostics;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Package.Api.Packaging.Validate;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Installation;
using UiPath.Connected.Updater.Core.MopNinja;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.TemporaryDownloads;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Connected.Updater.Download;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.Online;

namespace UiPath.Connected.Updater.Core.Platform;

internal class PlatformService : IPlatformService
{
    /// <summary>
    /// Marker used as the download-root path on the installer cmdline when the synced platform
    /// has no channel assigned (so <see cref="IChannelProvider.ArtifactDownloadRoot"/> is empty).
    /// The installer's <c>IsOnlineMode()</c> parses this cmdline by reusing <c>TryGetChannelFromUrl</c>;
    /// the hostname <c>no-channel</c> doesn't match any known UiPath CDN, so the call emits no
    /// channel deploy marker and the installer falls through to its hardcoded default uninstall key.
    /// Streamlined's <c>UninstallProduct()</c> call passes no channel context at all, which would
    /// yield exactly the same default-key lookup - making the match consistent across modes.
    /// </summary>
    internal const string NoChannelMarker = "no-channel";

    private readonly IPackageDownloader _packageDownloader;
    private readonly IChannelProvider _channelProvider;
    private readonly ILocalDownloads _localDownloads;
    private readonly ICoreHostConstants _coreHostConstants;
    private readonly ISetupCommunication _setupCommunication;
    private readonly IApplicationConstants _applicationConstants;
    private readonly IMopNinja _mopNinja;
    private readonly ITelemetry _telemetry;
    private readonly IConfigurationProvider _configurationProvider;
    private readonly IInstallerInstaller _installerInstaller;
    private readonly IStateManager _stateManager;
    private readonly IFileSystem _fileSystem;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IFileValidator _fileValidator;
    private readonly IEnvironmentVariableService _environmentVariableService;
    private readonly ILogger _logger;
    private readonly IInstallerBundleRegistration _bundleRegistration;

    public PlatformService(
        IPackageDownloader packageDownloader,
        IChannelProvider channelProvider,
        ILocalDownloads localDownloads,
        ICoreHostConstants coreHostConstants,
        ISetupCommunication setupCommunication,
        IApplicationConstants applicationConstants,
        IMopNinja mopNinja,
        ITelemetry telemetry,
        IConfigurationProvider configurationProvider,
        IInstallerInstaller installerInstaller,
        IStateManager stateManager,
        IFileSystem fileSystem,
        IDelayCoordinator delayCoordinator,
        IFileValidator fileValidator,
        IEnvironmentVariableService environmentVariableService,
        ILogger<PlatformService> logger,
        IInstallerBundleRegistration? bundleRegistration = null)
    {
        // Default to a no-op so positional callers (mostly tests) don't need to wire the service.
        _bundleRegistration = bundleRegistration ?? new NoOpInstallerBundleRegistration();
        _packageDownloader = packageDownloader;
        _channelProvider = channelProvider;
        _localDownloads = localDownloads;
        _coreHostConstants = coreHostConstants;
        _setupCommunication = setupCommunication;
        _applicationConstants = applicationConstants;
        _mopNinja = mopNinja;
        _telemetry = telemetry;
        _configurationProvider = configurationProvider;
        _installerInstaller = installerInstaller;
        _stateManager = stateManager;
        _fileSystem = fileSystem;
        _delayCoordinator = delayCoordinator;
        _fileValidator = fileValidator;
        _environmentVariableService = environmentVariableService;
        _logger = logger;
    }


    private async Task<(DownloadStatus status, string? errorMessage)> GetDownloadTask(string packageName, CancellationTokenSource cancellationTokenSource)
    {
        // An already-downloaded package short-circuits to Completed without starting an order.
        // Size and hash validation is left to the caller.
        if (IsDownloaded(packageName))
        {
            return (DownloadStatus.Completed, null);
        }

        var order = _packageDownloader.GetDownloadOrder(packageName);
        // A non-final order is reused, so concurrent callers for the same package await one shared
        // download. Only a missing or finished order is replaced by a new one.
        if (order == null || order.IsFinalState)
        {
            var url = URL.Combine(_channelProvider.ArtifactDownloadRoot, packageName);
            var downloadPath = _localDownloads.GetLocalDownloadPath(packageName);
            _logger.LogTrace("Downloading {url} to {downloadPath}",
                url, downloadPath);
            order = _packageDownloader.AddDownloadOrder(
                packageName, url, downloadPath, true, null, cancellationTokenSource);
        }

        // The wait runs on the thread pool. Cancellation surfaces as a Cancelled status carrying
        // the exception message instead of throwing to the caller.
        return await Task.Run(async () =>
        {
            try
            {
                var status = await order.WaitForCompletion();
                return (status, order.ErrorMessage);
            }
            catch (OperationCanceledException ex)
            {
                return (DownloadStatus.Cancelled, ex.Message);
            }
        });
    }

    private bool IsDownloaded(string packageName)
    {
        return _localDownloads.IsDownloaded(packageName);
    }

    /// <summary>
    /// Surface non-success download outcomes on the current telemetry activity. The caller already
    /// logs the error and routes to the failure path; this only enriches the OTEL span so failed
    /// deployments are distinguishable from successful ones in the trace view.
    /// Skips null/empty error messages to avoid noise.
    /// </summary>
    private static void TagDownloadErrorOnActivity(DownloadStatus status, string? errorMessage)
    {
        // Without an ambient activity there is nowhere to attach the tags, so this is a no-op. The
        // tags land on whichever span is current for the caller.
        var activity = Activity.Current;
        if (activity == null)
        {
            return;
        }

        activity.SetTag("download.status", status.ToString());
        if (!string.IsNullOrEmpty(errorMessage))
        {
            activity.SetTag("download.error", errorMessage);
        }
    }

    public UpdaterUpdateCheck CheckUpdaterUpdate(string newVersion)
    {
        var currentUpdaterVersion = _coreHostConstants.GetUpdaterVersion();
        if (currentUpdaterVersion is null)
        {
            _logger.LogError("Can't get current updater version!");
            return UnknownUpdaterVersion();
        }


        _logger.LogTrace("Current version: {existingVersion} Candidate version: {newVersion}",
            currentUpdaterVersion, newVersion);

        if (!VersionUtils.TryCompare(newVersion, currentUpdaterVersion, out var compare, _logger))
        {
            return UnknownUpdaterVersion();
        }

        // Only a strictly higher candidate needs an update. An equal or lower one is NotNeeded, so
        // the updater is never downgraded. For example, with current 2.1.0 and candidate 2.0.5,
        // compare < 0 gives NotNeeded.
        if (compare > 0)
        {
            _logger.LogTrace("Higher candidate version!");
            return UpdaterUpdateCheck.Needed;
        }

        return UpdaterUpdateCheck.NotNeeded;
    }

    private UpdaterUpdateCheck UnknownUpdaterVersion()
    {
        Activity.Current?.SetTag("UpdaterVersionUnknown", true);
        // Unknown is returned only when the host marks an unknown version as fatal. Otherwise the
        // updater step is skipped as NotNeeded, and only the telemetry tag records that the
        // version was unknown.
        if (_coreHostConstants.UnknownUpdaterVersionIsFatal is false)
        {
            return UpdaterUpdateCheck.NotNeeded;
        }

        return UpdaterUpdateCheck.Unknown;
    }

    public async Task<bool> ChangePlatform(IPlatform platform, bool interactive, string sessionId)
    {
        using var activity = _telemetry.StartActivity("Updater.ChangePlatform");

        // During a platform change, the platform we are installing might register an auto-updater that might kick in while we are installing.
        // Therefore, we need to pass the installer path to the parent to use as the primary platform.
        var commandParameters = new InstallCommandParameters(
            _configurationProvider.GetConfiguration().ConfigFilePath,
            _applicationConstants.ProductRoot,
            _channelProvider.ArtifactDownloadRoot,
            platform.InstallerManifestPath,
            sessionId,
            interactive,
            _coreHostConstants.HostType == CoreHostType.Studio);
        var result = await _setupCommunication.SendInstallCommand(commandParameters, platform.InstallerVersion);

        // Processes are killed only after the install command has finished. Killing them earlier
        // could stop the setup process that the command relies on.
        await _mopNinja.EnsureProcessesKilled(platform.InstallerVersion);

        if (result.IsFailure())
        {
            _logger.LogError("Installer CLI install returned {result} during platform change", result);
            activity?.SetStatus(ActivityStatusCode.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Channel-blind uninstall guard. The download root is required by the installer CLI as the source for
    /// the uninstall manifest. If the platform pack failed to sync, the channel signature is missing and
    /// <see cref="IChannelProvider.ArtifactDownloadRoot"/> stays empty - without a guard, the
    /// <see cref="URL.Combine"/> path collapses to a relative root the installer can't validate. Falling back
    /// to a synthetic path keeps the installer call alive (its CLI validates only the presence of the
    /// path/installer version pair, not the channel binding); the orphan-detection logic inside the
    /// installer then matches the MSI by ProductCode.
    /// </summary>
    private string UninstallDownloadRoot
    {
        get
        {
            var configured = _channelProvider.ArtifactDownloadRoot;
            // Any non-empty configured root is used unchanged. For example, with no channel the
            // fallback is "<DownloadFolderPath>\no-channel".
            if (!string.IsNullOrEmpty(configured)) return configured;
            var fallback = _fileSystem.Path.Combine(_applicationConstants.DownloadFolderPath, NoChannelMarker);
            _logger.LogWarning(
                "No artifact download root - channel unavailable; uninstalling with {fallback}",
                fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Uninstall the current platform. On CLI success we still run local cleanup
    /// (<see cref="CleanupAfterUninstall"/>) because the installer cannot clean up its
    /// own UiPath folder while it is executing from there; cleanup is gated on
    /// <see cref="SetupResult.Success"/> so a silent installer failure cannot leave the
    /// Updater deleting files underneath a product that may still be partially installed.
    /// </summary>
    public async Task<bool> UninstallPlatform(IPlatform platform, bool interactive, string sessionId)
    {
        using var uninstallActivity = _telemetry.StartActivity("Updater.UninstallPlatform");

        var commandParameters = new UninstallCommandParameters(
            _applicationConstants.ProductRoot,
            UninstallDownloadRoot,
            platform.InstallerManifestPath,
            sessionId,
            interactive,
            _coreHostConstants.HostType == CoreHostType.Studio);
        var result = await _setupCommunication.SendUninstallCommand(commandParameters, platform.InstallerVersion);

        // A failed uninstall returns false before any local cleanup, so nothing is deleted under a
        // product the CLI did not remove.
        if (result.IsFailure())
        {
            _logger.LogError("Installer CLI uninstall returned {result}; skipping cleanup", result);
            uninstallActivity?.SetStatus(ActivityStatusCode.Error);
            return false;
        }

        try
        {
            // Cleanup failures are not turned into false. The activity is marked as an error and
            // the exception is rethrown to the caller.
            await CleanupAfterUninstall(platform.InstallerVersion);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cleanup after uninstall failed");
            uninstallActivity?.SetStatus(ActivityStatusCode.Error);
            throw;
        }

        uninstallActivity?.SetStatus(ActivityStatusCode.Ok);
        return true;
    }

    /// <summary>
    /// Local cleanup that runs after the installer CLI tears the product down via MSI.
    /// The installer cannot delete its own UiPath folder while it is executing from there,
    /// and the Updater cannot delete files under <c>Program Files\UiPath\Studio</c> /
    /// <c>Bots</c> because constrained language mode blocks raw .NET file IO. See
    /// specs/constrained-language-mode.md.
    /// <para>
    /// This path does NOT call <see cref="IMopNinja.UninstallProcess"/> or the recovery-state
    /// transitions. Those belong to <see cref="UninstallPlatform"/>'s caller via the Stopping /
    /// Updating recovery-state flow (tray app drives that by transitioning to State_Stopping and
    /// then calling the RE <c>Cleanup()</c> verb). Adding them here would trigger nested state
    /// transitions out of Stopping and break the recovery-state machine.
    /// </para>
    /// </summary>
    public async Task CleanupAfterUninstall(string installerVersion)
    {
        // Processes are killed first so that the staged installer and the state files are no
        // longer in use when they are removed. Local folder deletion comes last.
        await _mopNinja.EnsureProcessesKilled(installerVersion);
        _installerInstaller.Uninstall(installerVersion);
        _stateManager.Uninstall();

        // Delete locally instead of through installer's CLI, because locally we can handle
        // the actions based on the module type, and installer for some reason can't resolve all
        // of the paths.
        DeleteFilesAndFolders();
    }

    public async Task<bool> InstallUpdater(IPlatform platform, bool interactive, bool firstInstall, string sessionId)
    {
        using var installUpdaterActivity = _telemetry.StartActivity("Updater.InstallUpdater");

        var updaterPackageName = platform.GetUpdaterPackageName();
        var updaterDownloadPath = _localDownloads.GetLocalDownloadPath(updaterPackageName);

        // Previous releases downloaded updater MSIs with a fixed name (UiPathPlatform.msi) before we
        // switched to version-keyed downloads. When the host upgrades from such a build, that older
        // file is never overwritten and will sit in the downloads folder forever. Only safe here:
        // updater/installer/bootstrapper warmup runs serially, so no other download is racing on
        // the directory yet. Installer packages are pruned at use sites (CleanUpdaterPackagesAsync
        // for the keeper window, installer code for the staging window).
        CleanupUpdaterMsiLeftovers(_coreHostConstants.GetUpdaterVersion(), platform.GetUpdaterMetadata()?.Version);

        var commandParameters = new UpdateUpdaterCommandParameters(
            updaterDownloadPath,
            _configurationProvider.GetConfiguration().ConfigFilePath,
            _applicationConstants.ProductRoot,
            _channelProvider.ArtifactDownloadRoot,
            platform.InstallerManifestPath,
            sessionId,
            interactive,
            _coreHostConstants.HostType == CoreHostType.Studio,
            firstInstall);
        var result = await _setupCommunication.SendUpdateUpdaterCommand(commandParameters, platform.InstallerVersion);

        // False means the updater update process was not launched. The same value is used for the
        // activity status and returned to the caller.
        if (!result)
        {
            _logger.LogError("Failed to launch updater update process");
        }

        installUpdaterActivity?.SetStatus(result ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
        return result;
    }

    public async Task<SetupResult> FirstInstall(IPlatform platform, bool interactive, string callerId)
    {
        using var promptInstallerActivity = _telemetry.StartActivity("Updater.FirstInstall");

        var commandParameters = new InstallCommandParameters(
            _configurationProvider.GetConfiguration().ConfigFilePath,
            _applicationConstants.ProductRoot,
            _channelProvider.ArtifactDownloadRoot,
            platform.InstallerManifestPath,
            callerId,
            interactive,
            _coreHostConstants.HostType == CoreHostType.Studio);

        var result = await _setupCommunication.SendInstallCommand(commandParameters, platform.InstallerVersion);

        // The raw SetupResult is returned so the caller can tell the different outcomes apart, not
        // just whether the command succeeded.
        promptInstallerActivity?.SetStatus(result.IsFailure() ? ActivityStatusCode.Error : ActivityStatusCode.Ok);
        return result;
    }

    public async Task<SetupResult> UpgradePackages(IPlatform? currentPlatform, IPlatform platform)
    {
        using var installPackagesActivity = _telemetry.StartActivity("Updater.UpgradePackages");

        // An upgrade needs the previous platform's manifest and installer binary, so a missing
        // current platform is a caller error rather than a failed result.
        if (currentPlatform == null)
        {
            _logger.LogError("No previous platform to upgrade from");
            throw new InvalidOperationException(nameof(currentPlatform));
        }

        var previousInstallerPath = _installerInstaller.GetInstallerExecutableNameForVersion(currentPlatform.InstallerVersion);

        // Some hosts hit a gap between fresh-install and the first cross-platform upgrade where
        // the *previous* platform's installer binary has never been staged under
        // Updater/Install/<previousInstallerVersion>/. Without it, the loader subprocess exits
        // silently, the Updater times out at 30s and tears down its host while the target
        // platform's installer window is already on screen. Recover by re-downloading the
        // current platform's installer, re-staging, then proceeding
        // with the upgrade using the recovered binary as the loader.
        var resolvedPreviousInstallerPath = await EnsurePreviousInstallerPresent(currentPlatform, previousInstallerPath);
        // A null result means recovery failed. The upgrade is reported as Failed instead of
        // launching a loader path that doesn't exist.
        if (resolvedPreviousInstallerPath is null)
        {
            _logger.LogError("Previous installer could not be recovered; aborting upgrade");
            installPackagesActivity?.SetStatus(ActivityStatusCode.Error);
            return SetupResult.Failed;
        }

        var commandParameters = new UpgradeCommandParameters(
            _applicationConstants.ProductRoot,
            _channelProvider.ArtifactDownloadRoot,
            platform.InstallerManifestPath,
            _coreHostConstants.HostType == CoreHostType.Studio,
            currentPlatform.InstallerManifestPath,
            resolvedPreviousInstallerPath,
            _delayCoordinator.CanPostponeUpgrade(),
            _delayCoordinator.GetNextForcedUpgradeDate(),
            platform.SilentUpgrade,
            platform.NotifyUpgradeResult);

        var setupResult = await _setupCommunication.SendUpgradeCommand(commandParameters, platform.InstallerVersion);

        // Delay, AsyncDownload and DeferredNobodyPresent are each tagged separately, so deferred
        // outcomes can be told apart in traces whichever way IsFailure classifies them.
        installPackagesActivity?.SetTag("Delayed", setupResult == SetupResult.Delay);
        installPackagesActivity?.SetTag("AsyncDownload", setupResult == SetupResult.AsyncDownload);
        installPackagesActivity?.SetTag("DeferredNobodyPresent", setupResult == SetupResult.DeferredNobodyPresent);
        installPackagesActivity?.SetStatus(setupResult.IsFailure() ? ActivityStatusCode.Error : ActivityStatusCode.Ok);
        return setupResult;
    }

    internal async Task<string?> EnsurePreviousInstallerPresent(IPlatform currentPlatform, string previousInstallerPath)
    {
        // The fast path returns without starting an activity, so the recovery span appears only
        // when recovery was actually attempted.
        if (_fileSystem.File.Exists(previousInstallerPath))
        {
            return previousInstallerPath;
        }

        using var activity = _telemetry.StartActivity("Updater.EnsurePreviousInstallerPresent");
        _logger.LogWarning(
            "Previous installer binary missing at {Path}; attempting recovery",
            previousInstallerPath);

        try
        {
            // Recovery re-downloads and re-stages the current platform's installer, not the
            // target's, because the upgrade loader must be the previous version.
            var payloadReady = await DownloadAndValidateInstaller(currentPlatform);
            if (!payloadReady)
            {
                activity?.SetStatus(ActivityStatusCode.Error);
                return null;
            }

            var installerZipPath = _localDownloads.GetLocalDownloadPath(currentPlatform.GetInstallerPackageName());
            await _installerInstaller.Install(installerZipPath, currentPlatform.InstallerVersion);

            var recoveredPath = _installerInstaller.GetInstallerExecutableNameForVersion(currentPlatform.InstallerVersion);
            var recovered = _fileSystem.File.Exists(recoveredPath);
            activity?.SetStatus(recovered ? ActivityStatusCode.Ok : ActivityStatusCode.Error);

            if (!recovered)
            {
                _logger.LogWarning(
                    "Previous installer still missing after recovery attempt at {Path}",
                    recoveredPath);
            }

            // The file check runs again after Install, because Install completing does not by
            // itself prove the executable was produced at the expected path.
            return recovered ? recoveredPath : null;
        }
        catch (Exception ex)
        {
            // Every failure, including exceptions, becomes null. The caller then aborts the
            // upgrade instead of the exception propagating.
            _logger.LogWarning(ex, "EnsurePreviousInstallerPresent failed");
            activity?.SetStatus(ActivityStatusCode.Error);
            return null;
        }
    }

    public async Task<bool> DownloadUpdaterAndInstaller(IPlatform platform)
    {
        using var downloadUpdaterAndInstallerActivity = _telemetry.StartActivity("Updater.DownloadUpdaterAndInstaller");

        var result = await DownloadUpdaterAndInstallerInternal(platform);

        downloadUpdaterAndInstallerActivity?.SetStatus(result ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
        return result;
    }

    private async Task<bool> DownloadUpdaterAndInstallerInternal(IPlatform platform)
    {
        _logger.LogTrace("DownloadUpdaterAndInstaller");

        var updaterCheck = CheckUpdaterUpdate(platform.GetUpdaterMetadata().Version);

        // Checking for Unknown up front means neither download is started when the updater version
        // can't be trusted.
        if (updaterCheck == UpdaterUpdateCheck.Unknown)
        {
            _logger.LogError(
                "Cannot install platform {Version}: the current Updater version is unknown",
                platform.PlatformVersion);
            return false;
        }

        // Both downloads run concurrently and both are awaited. One failing does not cancel the
        // other, and the result is true only if both succeed.
        var tasks = new[]
        {
            DownloadAndValidateUpdater(platform, updaterCheck),
            DownloadAndValidateInstaller(platform)
        };

        return (await Task.WhenAll(tasks)).All(r => r);
    }

    internal async Task<bool> DownloadAndValidateUpdater(IPlatform platform, UpdaterUpdateCheck? updaterCheck = null)
    {
        try
        {
            // The precomputed check is passed in so the version comparison and its logging run
            // once per download pass.
            var updaterCheckResult = updaterCheck ?? CheckUpdaterUpdate(platform.GetUpdaterMetadata().Version);
            if (updaterCheckResult == UpdaterUpdateCheck.Unknown)
            {
                return false;
            }
            // NotNeeded counts as success without any download, so an up-to-date updater never
            // blocks the installer.
            if (updaterCheckResult == UpdaterUpdateCheck.NotNeeded)
            {
                return true;
            }

            var updaterPackageName = platform.GetUpdaterPackageName();
            var cancellationTokenSource = new CancellationTokenSource();
            var (status, errorMessage) = await GetDownloadTask(updaterPackageName, cancellationTokenSource);

            if(status != DownloadStatus.Completed)
            {
                TagDownloadErrorOnActivity(status, errorMessage);
                _logger.LogError("Download failed for {Package}. Status: {Status}. Error: {Error}",
                    updaterPackageName, status, errorMessage ?? "<none>");
                // The file is removed on failure so the next attempt's IsDownloaded check can't
                // short-circuit on a partial file.
                _localDownloads.RemoveDownloadedFile(updaterPackageName);
                return false;
            }

            // The skip switch returns success after download but before the size and hash check.
            if (_environmentVariableService.ShouldSkipInstallerValidation())
            {
                return true;
            }

            var updaterDownloadPath = _localDownloads.GetLocalDownloadPath(updaterPackageName);
            // CompressedSize must be a decimal integer string. A malformed value throws here and
            // is caught below as a false result.
            var compressedSize = long.Parse(platform.GetUpdaterMetadata().CompressedSize);
            var updaterFileInfo = _fileSystem.FileInfo.New(updaterDownloadPath);

            if (!_fileValidator.Validate(updaterFileInfo, compressedSize, platform.GetUpdaterMetadata().CompressedHash))
            {
                _logger.LogError("Hash validation failed for {updaterPackageName}", updaterPackageName);
                _localDownloads.RemoveDownloadedFile(updaterPackageName);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DownloadAndValidateUpdater failed");
            return false;
        }

    }

    internal async Task<bool> DownloadAndValidateInstaller(IPlatform platform)
    {
        try
        {
            var installerPackageName = platform.GetInstallerPackageName();
            var cancellationTokenSource = new CancellationTokenSource();
            var (status, errorMessage) = await GetDownloadTask(installerPackageName, cancellationTokenSource);

            if(status != DownloadStatus.Completed)
            {
                TagDownloadErrorOnActivity(status, errorMessage);
                _logger.LogError("Download failed for {Package}. Status: {Status}. Error: {Error}",
                    installerPackageName, status, errorMessage ?? "<none>");
                // The file is removed so a failed or partial download is fetched again next time
                // instead of being reported as already downloaded.
                _localDownloads.RemoveDownloadedFile(installerPackageName);
                return false;
            }

            if (_environmentVariableService.ShouldSkipInstallerValidation())
            {
                return true;
            }

            var installerDownloadPath = _localDownloads.GetLocalDownloadPath(installerPackageName);
            // A non-numeric CompressedSize throws and is caught below, so the installer is treated
            // as not ready.
            var compressedSize = long.Parse(platform.GetInstallerMetadata().CompressedSize);
            var installerFileInfo = _fileSystem.FileInfo.New(installerDownloadPath);

            if (!_fileValidator.Validate(installerFileInfo, compressedSize, platform.GetInstallerMetadata().CompressedHash))
            {
                _logger.LogError("Hash validation failed for {installerPackageName}", installerPackageName);
                // A file that fails validation is deleted so that a later IsDownloaded check can't
                // return it as Completed.
                _localDownloads.RemoveDownloadedFile(installerPackageName);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DownloadAndValidateInstaller failed");
            return false;
        }
    }

    public async Task<bool> InstallInstaller(IPlatform? currentPlatform, IPlatform targetPlatform)
    {
        using var installInstallerActivity = _telemetry.StartActivity("Updater.InstallInstaller");
        try
        {
            // Cleanup runs before the staging checks, and the target version is always in its keep
            // set, so it can never remove the folder or zip that the checks below rely on. With no
            // current platform (first install), the current version is null and cleanup is skipped
            // entirely.
            CleanupInstallerLeftovers(currentPlatform?.InstallerVersion, targetPlatform.InstallerVersion);

            var installerExecutablePath = _installerInstaller.GetInstallerExecutableNameForVersion(targetPlatform.InstallerVersion);
            var installerZipPath = _localDownloads.GetLocalDownloadPath(targetPlatform.GetInstallerPackageName());
            var binaryPresent = _fileSystem.File.Exists(installerExecutablePath);
            // An empty path is treated as no zip, without touching the file system.
            var zipPresent = !string.IsNullOrEmpty(installerZipPath) && _fileSystem.File.Exists(installerZipPath);

            // The staged binary is trusted as is only when no cached zip exists to compare it
            // with, or when the zip says the staging is complete. Every other case re-extracts. If
            // neither the binary nor the zip exists, Install is still called, and any exception it
            // throws makes this method return false.
            if (binaryPresent
                && (!zipPresent || _installerInstaller.IsStagedComplete(installerZipPath, targetPlatform.InstallerVersion)))
            {
                _logger.LogInformation(
                    "Installer {InstallerVersion} already staged at {Path}; skipping extraction",
                    targetPlatform.InstallerVersion,
                    installerExecutablePath);
                installInstallerActivity?.SetTag("AlreadyStaged", true);
            }
            else
            {
                // A binary that exists but doesn't match the zip is re-extracted over the existing
                // files.
                if (binaryPresent)
                {
                    _logger.LogWarning(
                        "Staged installer at {Path} does not match the cached zip; re-extracting",
                        installerExecutablePath);
                    installInstallerActivity?.SetTag("RestagedIncomplete", true);
                }
                else if (currentPlatform?.InstallerVersion == targetPlatform.InstallerVersion)
                {
                    _logger.LogWarning(
                        "Target installer binary missing at {Path}; re-extracting cached installer zip",
                        installerExecutablePath);
                    installInstallerActivity?.SetTag("RecoveredMissingBinary", true);
                }

                await _installerInstaller.Install(installerZipPath, targetPlatform.InstallerVersion);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "InstallInstaller failed");
            return false;
        }

        installInstallerActivity?.SetStatus(ActivityStatusCode.Ok);
        return true;
    }


    /// <summary>
    /// Removes Installer zips and <c>Install/Installer/&lt;version&gt;/</c> folders left behind by past
    /// downloads and installs while keeping everything created for the target version. Postponed or failed
    /// upgrades otherwise accumulate multi-GB <c>Install/Installer/&lt;old-version&gt;</c> roots.
    /// </summary>
    public void CleanupInstallerLeftovers(string? currentInstallerVersion, string? targetInstallerVersion)
    {
        try
        {
            // Both versions are required. Pruning with only one known could delete the other
            // version's folder.
            if (string.IsNullOrWhiteSpace(currentInstallerVersion) || string.IsNullOrWhiteSpace(targetInstallerVersion))
            {
                _logger.LogWarning(
                    "Skipping installer leftover cleanup: missing {MissingParameter}",
                    DescribeMissingVersionParameters(
                        nameof(currentInstallerVersion), currentInstallerVersion,
                        nameof(targetInstallerVersion), targetInstallerVersion));
                return;
            }

            // The activity starts only after the version guard, so skipped runs produce no span.
            using var activity = _telemetry.StartActivity("Updater.CleanupInstallerLeftovers");
            var keeperVersions = BuildVersionKeepSet(currentInstallerVersion, targetInstallerVersion);

            var deletedFolders = 0;
            var deletedZips = 0;
            var errors = 0;

            try
            {
                var installerRoot = _fileSystem.Path.Combine(
                    _applicationConstants.ProductRoot,
                    _applicationConstants.InstallerFolderName);

                if (_fileSystem.Directory.Exists(installerRoot))
                {
                    var orphanFolderNames = new List<string>();
                    foreach (var versionDir in _fileSystem.Directory.EnumerateDirectories(installerRoot))
                    {
                        var folderName = _fileSystem.Path.GetFileName(versionDir);
                        // Folders named after the current or target version are kept and queued
                        // for MigrateToNoindex. Every other folder under the installer root is
                        // removed. The match ignores case, so "24.10.1" and "24.10.1" in any
                        // casing are both kept.
                        if (keeperVersions.Contains(folderName))
                        {
                            orphanFolderNames.Add(folderName);
                            continue;
                        }

                        try
                        {
                            try
                            {
                                // A failed unregister is only logged. The folder delete still goes
                                // ahead, so a stale registration never keeps a multi-GB folder
                                // alive.
                                _bundleRegistration.UnregisterVersion(versionDir);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(
                                    ex,
                                    "Could not unregister the Installer bundle under {VersionDir}",
                                    versionDir);
                            }
                            _fileSystem.Directory.Delete(versionDir, recursive: true);
                            deletedFolders++;
                            _logger.LogTrace("Removed leftover installer folder {VersionDir}", versionDir);
                        }
                        catch (Exception ex)
                        {
                            // One folder that fails to delete bumps the error count and is
                            // skipped. The loop goes on with the remaining versions.
                            errors++;
                            _logger.LogWarning(
                                ex,
                                "Failed to remove leftover installer folder {VersionDir}",
                                versionDir);
                        }
                    }

                    // Migrate survivors after the orphan pass so a failed Delete (e.g. the loader
                    // process holds a file lock) doesn't lose its marker.
                    foreach (var folderName in orphanFolderNames)
                    {
                        _installerInstaller.MigrateToNoindex(folderName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Even if the installer root can't be enumerated, the zip pruning below still
                // runs.
                errors++;
                _logger.LogWarning(ex, "Failed to enumerate installer versions root");
            }

            // Matches names like "UiPath.Connected.Installer.24.10.1.zip". The version "24.10.1"
            // is cut out and checked against the same keep set as the folders.
            DeleteVersionedFiles("UiPath.Connected.Installer.", ".zip", keeperVersions, ref deletedZips, ref errors);

            activity?.SetTag("DeletedFolders", deletedFolders);
            activity?.SetTag("DeletedZips", deletedZips);
            activity?.SetTag("Errors", errors);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Updater.CleanupInstallerLeftovers failed");
        }
    }

    /// <summary>
    /// Removes cached Updater MSIs left behind by past downloads while keeping the current and
    /// target Updater downloads.
    /// </summary>
    public void CleanupUpdaterMsiLeftovers(string? currentUpdaterVersion, string? targetUpdaterVersion)
    {
        try
        {
            // Both versions are required, so that neither the running nor the target updater MSI
            // is removed.
            if (string.IsNullOrWhiteSpace(currentUpdaterVersion) || string.IsNullOrWhiteSpace(targetUpdaterVersion))
            {
                _logger.LogWarning(
                    "Skipping updater MSI leftover cleanup: missing {MissingParameter}",
                    DescribeMissingVersionParameters(
                        nameof(currentUpdaterVersion), currentUpdaterVersion,
                        nameof(targetUpdaterVersion), targetUpdaterVersion));
                return;
            }

            using var activity = _telemetry.StartActivity("Updater.CleanupUpdaterMsiLeftovers");
            var keeperVersions = BuildVersionKeepSet(currentUpdaterVersion, targetUpdaterVersion);

            var deletedMsis = 0;
            var msiErrors = 0;

            DeleteVersionedFiles("UiPathPlatform.", ".msi", keeperVersions, ref deletedMsis, ref msiErrors);

            activity?.SetTag("DeletedMsis", deletedMsis);
            activity?.SetTag("Errors", msiErrors);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Updater.CleanupUpdaterMsiLeftovers failed");
        }
    }

    private static HashSet<string> BuildVersionKeepSet(string? currentVersion, string? targetVersion)
    {
        // Case-insensitive, and a blank version is never added. When current and target are equal
        // the set holds a single entry.
        var keeperVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(currentVersion))
        {
            keeperVersions.Add(currentVersion);
        }
        if (!string.IsNullOrWhiteSpace(targetVersion))
        {
            keeperVersions.Add(targetVersion);
        }
        return keeperVersions;
    }

    private static string DescribeMissingVersionParameters(
        string currentName, string? currentValue,
        string targetName, string? targetValue)
    {
        var currentMissing = string.IsNullOrWhiteSpace(currentValue);
        var targetMissing = string.IsNullOrWhiteSpace(targetValue);

        // Callers only reach this when at least one version is missing. For example, both missing
        // gives "currentInstallerVersion and targetInstallerVersion"; only the target missing
        // gives "targetInstallerVersion".
        if (currentMissing && targetMissing)
        {
            return $"{currentName} and {targetName}";
        }

        return currentMissing ? currentName : targetName;
    }

    private void DeleteVersionedFiles(string prefix, string suffix, HashSet<string> keep, ref int deletedCount, ref int errors)
    {
        try
        {
            // A missing downloads folder simply means there is nothing to prune, and it is not
            // counted as an error.
            if (!_fileSystem.Directory.Exists(_applicationConstants.DownloadFolderPath))
            {
                return;
            }

            foreach (var filePath in _fileSystem.Directory.EnumerateFiles(_applicationConstants.DownloadFolderPath, $"{prefix}*{suffix}"))
            {
                // Files that match the wildcard but leave no version between the prefix and the
                // suffix are skipped and never deleted.
                if (!TryExtractVersion(_fileSystem.Path.GetFileName(filePath), prefix, suffix, out var fileVersion))
                {
                    continue;
                }

                if (keep.Contains(fileVersion))
                {
                    continue;
                }

                try
                {
                    _fileSystem.File.Delete(filePath);
                    deletedCount++;
                    _logger.LogTrace("Removed leftover {File}", filePath);
                }
                catch (Exception ex)
                {
                    // A file that can't be deleted is counted and skipped, and the rest are still
                    // tried.
                    errors++;
                    _logger.LogWarning(ex, "Failed to remove leftover {File}", filePath);
                }
            }
        }
        catch (Exception ex)
        {
            // Enumeration failures are counted in the same error total that the caller reports on
            // its activity.
            errors++;
            _logger.LogWarning(ex, "Failed to enumerate Updater downloads folder for pattern {Prefix}*{Suffix}", prefix, suffix);
        }
    }

    private static bool TryExtractVersion(string fileName, string prefix, string suffix, out string version)
    {
        version = string.Empty;

        // This guard makes sure the prefix and suffix can't overlap and that at least one
        // character is left for the version. For example, "UiPathPlatform.24.10.0.msi" yields
        // "24.10.0", while a name no longer than prefix plus suffix yields false.
        if (fileName.Length <= prefix.Length + suffix.Length)
        {
            return false;
        }

        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Length = total minus prefix minus suffix. For "UiPathPlatform.1.2.msi" that is 22 - 15 -
        // 4 = 3, which gives "1.2".
        version = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - suffix.Length);
        return !string.IsNullOrEmpty(version);
    }

    private void DeleteFilesAndFolders()
    {
        // The parent of the platform storage folder is removed first. Its recursive delete
        // normally takes the storage folder with it.
        var settingsFolder = _fileSystem.Directory.GetParent(_applicationConstants.PlatformStorageFolder);
        if (settingsFolder is not null && _fileSystem.Directory.Exists(settingsFolder.FullName))
        {
            try
            {
                _fileSystem.Directory.Delete(settingsFolder.FullName, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete settings folder");
            }
        }

        // This second delete covers the cases where the parent was null or its delete failed. Each
        // step only logs on failure, so cleanup never throws from here.
        if (_fileSystem.Directory.Exists(_applicationConstants.PlatformStorageFolder))
        {
            try
            {
                _fileSystem.Directory.Delete(_applicationConstants.PlatformStorageFolder, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete the platform storage folder");
            }
        }
    }
}
