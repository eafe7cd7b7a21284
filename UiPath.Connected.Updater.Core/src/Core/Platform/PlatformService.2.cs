/*
 * Drives the platform lifecycle by sending install, uninstall, upgrade and updater-update commands
 * through the setup communication service, each inside a telemetry activity. Downloads go through
 * GetDownloadTask, which returns early for files already on disk, joins an existing download order
 * or creates one. The two DownloadAndValidate methods then check size and hash unless an
 * environment setting skips validation. Installer staging, recovery of a missing previous
 * installer and sweeps of old versioned folders, zips and MSIs keep only the current and target
 * versions. Uninstall cleanup runs only after the uninstall command succeeds, and it stops
 * processes before removing the installer, state and storage folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Package.Api.Packaging.Validate;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Installation;
using UiPath.Connected.Updater.Core.MopNinja;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Core.TemporaryDownloads;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Connected.Updater.Download;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.Online;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Platform;

/// <summary>
/// Every field is readonly and set once in the constructor, so all mutable state lives in the
/// injected services rather than in this class.
/// </summary>
internal class PlatformService : IPlatformService
{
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
    // folder name used under the download folder when no channel is available
    internal const string NoChannelMarker = "no-channel";

    /// <summary>
    /// Stores each injected service as given; nothing is checked here, so a missing dependency only
    /// shows up when a method first uses it.
    /// </summary>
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
        ILogger<PlatformService> logger
        )
    {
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

    /// <summary>
    /// Resolves a package in three steps: a file already on disk returns Completed at once, an
    /// existing order for the same package is reused so that concurrent callers share one download,
    /// and only otherwise is a new order created. The token source passed in only takes effect when
    /// a new order is created.
    /// </summary>
    private async Task<(DownloadStatus Status, string? ErrorMessage)> GetDownloadTask(string packageName, CancellationTokenSource cancellationTokenSource)
    {
        if (IsDownloaded(packageName))
        {
            return (DownloadStatus.Completed, null);
        }

        var order = _packageDownloader.GetDownloadOrder(packageName);
        if (order is null)
        {
            // The remote URL is the channel's artifact root joined with the package name, and the
            // local target path comes from the local downloads service for that same name.
            var packageUrl = URL.Combine(_channelProvider.ArtifactDownloadRoot, packageName);
            var downloadPath = _localDownloads.GetLocalDownloadPath(packageName);

            _logger.LogTrace("Downloading {url} to {downloadPath}", packageUrl, downloadPath);

            order = _packageDownloader.AddDownloadOrder(packageName, packageUrl, downloadPath, true, null, cancellationTokenSource);
        }

        // ErrorMessage is read only after WaitForCompletion returns, so the tuple carries the
        // order's final error text together with its final status.
        return await Task.Run(async () => (await order.WaitForCompletion(), order.ErrorMessage));
    }

    private bool IsDownloaded(string packageName)
    {
        return _localDownloads.IsDownloaded(packageName);
    }

    /// <summary>
    /// Tags the ambient Activity.Current rather than a specific activity, so the tags land on
    /// whatever activity encloses the caller; with no current activity the method does nothing.
    /// </summary>
    private static void TagDownloadErrorOnActivity(DownloadStatus status, string? errorMessage)
    {
        var activity = Activity.Current;
        if (activity is null)
        {
            return;
        }

        activity.SetTag("download.status", status.ToString());
        // A null or empty message adds no error tag, but the status tag is always set when an
        // activity exists.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            activity.SetTag("download.error", errorMessage);
        }
    }

    /// <summary>
    /// Returns true only when newVersion is strictly higher than the running updater's version. An
    /// unknown current version, an equal or lower candidate, or a version TryCompare cannot parse
    /// all give false. For example, with current 1.2.0, candidate 1.3.0 gives true, and 1.2.0 gives
    /// false.
    /// </summary>
    public bool IsUpdaterUpdateNeeded(string newVersion)
    {
        var existingVersion = _coreHostConstants.GetUpdaterVersion();

        if (existingVersion is null)
        {
            _logger.LogError("Can't get current updater version!");
            return false;
        }

        _logger.LogTrace("Current version: {existingVersion} Candidate version: {newVersion}", existingVersion, newVersion);

        if (VersionUtils.TryCompare(newVersion, existingVersion, out var compareResult, _logger) && compareResult > 0)
        {
            _logger.LogTrace("Higher candidate version!");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sends the install command to the target platform's installer version, then waits until that
    /// version's processes are stopped before returning. The result is true unless the command
    /// reports a failure.
    /// </summary>
    public async Task<bool> ChangePlatform(IPlatform platform, bool interactive, string sessionId)
    {
        using var _ = _telemetry.StartActivity("Updater.ChangePlatform");

        // The last flag tells the installer whether this runs in the user host rather than another
        // host type. The same flag is computed the same way in every command below.
        var result = await _setupCommunication.SendInstallCommand(
            new InstallCommandParameters(
                _configurationProvider.GetConfiguration().ConfigFilePath,
                _applicationConstants.ProductRoot,
                _channelProvider.ArtifactDownloadRoot,
                platform.InstallerManifestPath,
                sessionId,
                interactive,
                _coreHostConstants.HostType == CoreHostType.UserHost
            ),
            platform.InstallerVersion
        );

        // Processes of the installer version are killed after the command returns; the method
        // returns false when the install command reported a failure.
        await _mopNinja.EnsureProcessesKilled(platform.InstallerVersion);

        return !result.IsFailure();
    }

    // Artifact root of the current channel, or a fallback folder under the download folder when the channel is unavailable.
    private string UninstallDownloadRoot
    {
        get
        {
            var channelRoot = _channelProvider.ArtifactDownloadRoot;
            if (!string.IsNullOrEmpty(channelRoot))
            {
                return channelRoot;
            }

            // Only uninstall uses this fallback; the install, upgrade and updater commands pass
            // ArtifactDownloadRoot unchanged, even when it is empty.
            var fallback = _fileSystem.Path.Combine(_applicationConstants.DownloadFolderPath, NoChannelMarker);
            _logger.LogWarning("No artifact download root - channel unavailable; uninstalling with {fallback}", fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Returns false without any cleanup when the uninstall command fails. When the cleanup itself
    /// throws, the activity is marked as an error and the exception is rethrown, so callers see an
    /// exception rather than false.
    /// </summary>
    public async Task<bool> UninstallPlatform(IPlatform platform, bool interactive, string sessionId)
    {
        using var uninstallActivity = _telemetry.StartActivity("Updater.UninstallPlatform");

        var result = await _setupCommunication.SendUninstallCommand(
            new UninstallCommandParameters(
                _applicationConstants.ProductRoot,
                UninstallDownloadRoot,
                platform.InstallerManifestPath,
                sessionId,
                interactive,
                _coreHostConstants.HostType == CoreHostType.UserHost
            ),
            platform.InstallerVersion
        );

        // Skipping cleanup on failure leaves the installer, state and folders in place, so the
        // failed uninstall can be run again.
        if (result.IsFailure())
        {
            _logger.LogError("Installer CLI uninstall returned {result}; skipping cleanup", result);
            uninstallActivity?.SetStatus(ActivityStatusCode.Error);
            return false;
        }

        try
        {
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
    /// Runs in a fixed order: stop the version's processes, uninstall that installer, clear state,
    /// then delete folders. Exceptions from the first three steps propagate to the caller, while
    /// folder deletion only logs its failures.
    /// </summary>
    public async Task CleanupAfterUninstall(string installerVersion)
    {
        await _mopNinja.EnsureProcessesKilled(installerVersion);
        _installerInstaller.Uninstall(installerVersion);
        _stateManager.Uninstall();
        DeleteFilesAndFolders();
    }

    /// <summary>
    /// Sends the updater-update command with the local path of the updater package, and passes
    /// firstInstall through to the installer. Returns the command's success flag and records it as
    /// the activity status.
    /// </summary>
    public async Task<bool> InstallUpdater(IPlatform platform, bool interactive, bool firstInstall, string sessionId)
    {
        using var installUpdaterActivity = _telemetry.StartActivity("Updater.InstallUpdater");

        var updaterPackageName = platform.GetUpdaterPackageName();
        var item = _localDownloads.GetLocalDownloadPath(updaterPackageName);

        // If the running version or the target metadata version is missing, the sweep is skipped
        // with a warning. The metadata is null-checked here, so a platform without updater
        // metadata still reaches the command.
        CleanupUpdaterMsiLeftovers(_coreHostConstants.GetUpdaterVersion(), platform.GetUpdaterMetadata()?.Version);

        var success = await _setupCommunication.SendUpdateUpdaterCommand(
            new UpdateUpdaterCommandParameters(
                item,
                _configurationProvider.GetConfiguration().ConfigFilePath,
                _applicationConstants.ProductRoot,
                _channelProvider.ArtifactDownloadRoot,
                platform.InstallerManifestPath,
                sessionId,
                interactive,
                _coreHostConstants.HostType == CoreHostType.UserHost,
                firstInstall
            ),
            platform.InstallerVersion
        );

        if (!success)
        {
            _logger.LogError("Failed to launch updater update process");
        }

        installUpdaterActivity?.SetStatus(success ? ActivityStatusCode.Ok : ActivityStatusCode.Error);

        return success;
    }

    /// <summary>
    /// Sends the same install command as ChangePlatform, but passes callerId in the session slot.
    /// It does not stop processes afterwards and returns the raw SetupResult instead of a bool.
    /// </summary>
    public async Task<SetupResult> FirstInstall(IPlatform platform, bool interactive, string callerId)
    {
        using var promptInstallerActivity = _telemetry.StartActivity("Updater.FirstInstall");

        var result = await _setupCommunication.SendInstallCommand(
            new InstallCommandParameters(
                _configurationProvider.GetConfiguration().ConfigFilePath,
                _applicationConstants.ProductRoot,
                _channelProvider.ArtifactDownloadRoot,
                platform.InstallerManifestPath,
                callerId,
                interactive,
                _coreHostConstants.HostType == CoreHostType.UserHost
            ),
            platform.InstallerVersion
        );
        promptInstallerActivity?.SetStatus(result.IsFailure() ? ActivityStatusCode.Error : ActivityStatusCode.Ok);
        return result;
    }

    /// <summary>
    /// Needs the currently installed platform, because the upgrade command carries the previous
    /// manifest and the previous installer's executable. A null current platform throws
    /// InvalidOperationException, with the parameter name as its message.
    /// </summary>
    public async Task<SetupResult> UpgradePackages(IPlatform? currentPlatform, IPlatform platform)
    {
        using var installPackagesActivity = _telemetry.StartActivity("Updater.UpgradePackages");

        if (currentPlatform is null)
        {
            _logger.LogError("No previous platform to upgrade from");
            throw new InvalidOperationException(nameof(currentPlatform));
        }

        var previousInstallerPath = _installerInstaller.GetInstallerExecutableNameForVersion(currentPlatform.InstallerVersion);
        // If the previous installer binary is missing it is downloaded and reinstalled first. When
        // that cannot be done, the method returns Failed without sending any command.
        var previousInstallerPathOrFallback = await EnsurePreviousInstallerPresent(currentPlatform, previousInstallerPath);
        if (previousInstallerPathOrFallback is null)
        {
            _logger.LogError("Previous installer could not be recovered; aborting upgrade");
            installPackagesActivity?.SetStatus(ActivityStatusCode.Error);
            return SetupResult.Failed;
        }

        // The delay coordinator decides whether the upgrade may still be postponed and supplies
        // the date after which it is forced; both values go to the installer with the command.
        var result = await _setupCommunication.SendUpgradeCommand(
            new UpgradeCommandParameters(
                _applicationConstants.ProductRoot,
                _channelProvider.ArtifactDownloadRoot,
                platform.InstallerManifestPath,
                _coreHostConstants.HostType == CoreHostType.UserHost,
                currentPlatform.InstallerManifestPath,
                previousInstallerPathOrFallback,
                _delayCoordinator.CanPostponeUpgrade(),
                _delayCoordinator.GetNextForcedUpgradeDate()
            ),
            platform.InstallerVersion
        );

        // Delay and AsyncDownload are recorded as separate tags, so telemetry can tell them apart
        // from an ordinary completed upgrade.
        installPackagesActivity?.SetTag("Delayed", result == SetupResult.Delay);
        installPackagesActivity?.SetTag("AsyncDownload", result == SetupResult.AsyncDownload);

        installPackagesActivity?.SetStatus(result.IsFailure() ? ActivityStatusCode.Error : ActivityStatusCode.Ok);

        return result;
    }

    // Downloads and re-installs the previous installer when its binary is missing; returns null when it cannot be recovered.
    internal async Task<string?> EnsurePreviousInstallerPresent(IPlatform currentPlatform, string previousInstallerPath)
    {
        // Fast path: when the binary exists, the given path is returned as is and no telemetry
        // activity is started.
        if (_fileSystem.File.Exists(previousInstallerPath))
        {
            return previousInstallerPath;
        }

        using var activity = _telemetry.StartActivity("Updater.EnsurePreviousInstallerPresent");

        _logger.LogWarning("Previous installer binary missing at {Path}; attempting recovery", previousInstallerPath);

        try
        {
            // The download reuses a file already on disk and validates its size and hash unless
            // validation is skipped, so a corrupt cached zip fails here.
            if (!await DownloadAndValidateInstaller(currentPlatform))
            {
                activity?.SetStatus(ActivityStatusCode.Error);
                return null;
            }

            var item = _localDownloads.GetLocalDownloadPath(currentPlatform.GetInstallerPackageName());
            await _installerInstaller.Install(item, currentPlatform.InstallerVersion);

            // The executable path is resolved again after installing, and it is returned only if
            // the file now exists on disk.
            var statusAfterRecovery = _installerInstaller.GetInstallerExecutableNameForVersion(currentPlatform.InstallerVersion);
            var fileExists = _fileSystem.File.Exists(statusAfterRecovery);
            activity?.SetStatus(fileExists ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
            if (!fileExists)
            {
                _logger.LogWarning("Previous installer still missing after recovery attempt at {Path}", statusAfterRecovery);
            }

            return fileExists ? statusAfterRecovery : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "EnsurePreviousInstallerPresent failed");
            activity?.SetStatus(ActivityStatusCode.Error);
            return null;
        }
    }

    /// <summary>
    /// Wraps the combined download in its own activity and sets the activity status from the
    /// combined result.
    /// </summary>
    public async Task<bool> DownloadUpdaterAndInstaller(IPlatform platform)
    {
        using var downloadUpdaterAndInstallerActivity = _telemetry.StartActivity("Updater.DownloadUpdaterAndInstaller");
        var result = await DownloadUpdaterAndInstallerInternal(platform);
        downloadUpdaterAndInstallerActivity?.SetStatus(result ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
        return result;
    }

    private async Task<bool> DownloadUpdaterAndInstallerInternal(IPlatform platform)
    {
        _logger.LogTrace(nameof(DownloadUpdaterAndInstaller));

        // Both tasks start before anything is awaited, so the two downloads run concurrently. Both
        // validate methods catch their own exceptions, so WhenAll always waits for both results
        // and never throws from them.
        var tasks = new[]
        {
            DownloadAndValidateUpdater(platform),
            DownloadAndValidateInstaller(platform)
        };

        var results = await Task.WhenAll(tasks);
        // True only when both packages are ready; one failure makes the whole result false.
        return results.All(r => r);
    }

    internal async Task<bool> DownloadAndValidateUpdater(IPlatform platform)
    {
        try
        {
            // When the running updater is already at or above the target version, nothing is
            // downloaded and true is returned. A null metadata object here throws inside the try,
            // and the method returns false.
            if (!IsUpdaterUpdateNeeded(platform.GetUpdaterMetadata().Version))
            {
                return true;
            }

            var updaterPackageName = platform.GetUpdaterPackageName();
            // A fresh token source is used for each call; it only matters when GetDownloadTask has
            // to create a new order.
            var (status, errorMessage) = await GetDownloadTask(updaterPackageName, new CancellationTokenSource());

            if (status != DownloadStatus.Completed)
            {
                TagDownloadErrorOnActivity(status, errorMessage);
                _logger.LogError(
                    "Download failed for {Package}. Status: {Status}. Error: {Error}",
                    updaterPackageName, status, errorMessage ?? "<none>");
                return false;
            }

            // The skip check comes after the download, so the file is still fetched; only the size
            // and hash checks are bypassed.
            if (_environmentVariableService.ShouldSkipInstallerValidation())
            {
                return true;
            }

            var updaterDownloadPath = _localDownloads.GetLocalDownloadPath(updaterPackageName);
            // CompressedSize is text in the metadata. A null or non-numeric value throws here,
            // which the catch below turns into false.
            var expectedUpdaterSize = long.Parse(platform.GetUpdaterMetadata().CompressedSize);
            var updaterFileInfo = _fileSystem.FileInfo.New(updaterDownloadPath);

            // A file that fails size or hash validation is removed through the local downloads
            // service before returning false, so it is not left in place for the next attempt.
            if (!_fileValidator.Validate(updaterFileInfo, expectedUpdaterSize, platform.GetUpdaterMetadata().CompressedHash))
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

    /// <summary>
    /// Works like DownloadAndValidateUpdater but has no version check: the installer package is
    /// always made available and validated.
    /// </summary>
    internal async Task<bool> DownloadAndValidateInstaller(IPlatform platform)
    {
        try
        {
            var installerPackageName = platform.GetInstallerPackageName();
            var (status, errorMessage) = await GetDownloadTask(installerPackageName, new CancellationTokenSource());

            if (status != DownloadStatus.Completed)
            {
                TagDownloadErrorOnActivity(status, errorMessage);
                _logger.LogError(
                    "Download failed for {Package}. Status: {Status}. Error: {Error}",
                    installerPackageName, status, errorMessage ?? "<none>");
                return false;
            }

            if (_environmentVariableService.ShouldSkipInstallerValidation())
            {
                return true;
            }

            var installerDownloadPath = _localDownloads.GetLocalDownloadPath(installerPackageName);
            var expectedInstallerSize = long.Parse(platform.GetInstallerMetadata().CompressedSize);
            var installerFileInfo = _fileSystem.FileInfo.New(installerDownloadPath);

            if (!_fileValidator.Validate(installerFileInfo, expectedInstallerSize, platform.GetInstallerMetadata().CompressedHash))
            {
                _logger.LogError("Hash validation failed for {installerPackageName}", installerPackageName);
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

    /// <summary>
    /// Stages the target installer from its cached zip and skips extraction when the binary and the
    /// zip already agree. Any exception returns false; the success status is set only on the path
    /// that reaches the end.
    /// </summary>
    public async Task<bool> InstallInstaller(IPlatform? currentPlatform, IPlatform targetPlatform)
    {
        using var installerActivity = _telemetry.StartActivity("Updater.InstallInstaller");

        try
        {
            // Best-effort cleanup before staging the new installer.
            CleanupInstallerLeftovers(currentPlatform?.InstallerVersion, targetPlatform.InstallerVersion);

            var installerPath = _installerInstaller.GetInstallerExecutableNameForVersion(targetPlatform.InstallerVersion);
            var cachedZipPath = _localDownloads.GetLocalDownloadPath(targetPlatform.GetInstallerPackageName());
            var binaryPresent = _fileSystem.File.Exists(installerPath);

            // An empty cached path short-circuits before any file check. IsStagedComplete compares
            // the zip with what is already staged for that version.
            var cachedZipGood = !string.IsNullOrEmpty(cachedZipPath)
                && _fileSystem.File.Exists(cachedZipPath)
                && _installerInstaller.IsStagedComplete(cachedZipPath, targetPlatform.InstallerVersion);

            if (binaryPresent && cachedZipGood)
            {
                _logger.LogInformation("Installer {InstallerVersion} already staged at {Path}; skipping extraction", targetPlatform.InstallerVersion, installerPath);
                installerActivity?.SetTag("AlreadyStaged", true);
                return true;
            }

            // The tags only record why extraction runs. Every case except the fully staged one
            // falls through to Install: a present but incomplete binary, a missing binary for the
            // same version, or a new version with no binary yet (which gets no tag).
            if (binaryPresent)
            {
                _logger.LogWarning("Staged installer at {Path} does not match the cached zip; re-extracting", installerPath);
                installerActivity?.SetTag("RestagedIncomplete", true);
            }
            else if (currentPlatform?.InstallerVersion == targetPlatform.InstallerVersion)
            {
                _logger.LogWarning("Target installer binary missing at {Path}; re-extracting cached installer zip", installerPath);
                installerActivity?.SetTag("RecoveredMissingBinary", true);
            }

            // Extraction runs on a thread-pool task, and its exceptions reach the catch below.
            await Task.Run(() => _installerInstaller.Install(cachedZipPath, targetPlatform.InstallerVersion));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "InstallInstaller failed");
            return false;
        }

        installerActivity?.SetStatus(ActivityStatusCode.Ok);
        return true;
    }

    /// <summary>
    /// Deletes extracted installer folders and installer zips for every version other than current
    /// and target. Nothing is deleted unless both versions are known, so a first install with no
    /// current platform skips the sweep. Every failure is logged and counted, and none is thrown.
    /// </summary>
    public void CleanupInstallerLeftovers(string? currentInstallerVersion, string? targetInstallerVersion)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(currentInstallerVersion) || string.IsNullOrWhiteSpace(targetInstallerVersion))
            {
                _logger.LogWarning("Skipping installer leftover cleanup: missing {MissingParameter}",
                    DescribeMissingVersionParameters(nameof(currentInstallerVersion), currentInstallerVersion, nameof(targetInstallerVersion), targetInstallerVersion));
                return;
            }

            using var activity = _telemetry.StartActivity("Updater.CleanupInstallerLeftovers");
            // Both versions are non-blank at this point, so the set holds one entry when they are
            // equal (ignoring case) and two otherwise.
            var keepSet = BuildVersionKeepSet(currentInstallerVersion, targetInstallerVersion);

            var deletedFolders = 0;
            var deletedZips = 0;
            var errorsCount = 0;

            // 1) Sweep extracted folders under <ProductRoot>\Installer\<version>\
            try
            {
                var installerVersionsRoot = _fileSystem.Path.Combine(_applicationConstants.ProductRoot, _applicationConstants.InstallerFolderName);
                if (_fileSystem.Directory.Exists(installerVersionsRoot))
                {
                    foreach (var versionDir in _fileSystem.Directory.EnumerateDirectories(installerVersionsRoot))
                    {
                        // Folder names are matched case-insensitively against the keep set. For
                        // example, with keep {2.0, 2.1} and folders 1.9, 2.0 and 2.1, only 1.9 is
                        // deleted.
                        var dirName = _fileSystem.Path.GetFileName(versionDir);
                        if (keepSet.Contains(dirName))
                        {
                            continue;
                        }

                        try
                        {
                            _fileSystem.Directory.Delete(versionDir, recursive: true);
                            deletedFolders++;
                            _logger.LogTrace("Removed leftover installer folder {VersionDir}", versionDir);
                        }
                        catch (Exception ex)
                        {
                            // A folder that cannot be deleted is counted and the loop moves on to
                            // the next one.
                            errorsCount++;
                            _logger.LogWarning(ex, "Failed to remove leftover installer folder {VersionDir}", versionDir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to enumerate counts one error, and the zip sweep below still runs.
                errorsCount++;
                _logger.LogWarning(ex, "Failed to enumerate installer versions root");
            }

            // 2) Sweep leftover <DownloadFolderPath>\UiPath.Connected.Installer.<version>.zip files
            DeleteVersionedFiles("UiPath.Connected.Installer.", ".zip", keepSet, ref deletedZips, ref errorsCount);

            activity?.SetTag("DeletedFolders", deletedFolders);
            activity?.SetTag("DeletedZips", deletedZips);
            activity?.SetTag("Errors", errorsCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Updater.CleanupInstallerLeftovers failed");
        }
    }

    // Removes updater MSIs of versions other than the current and target ones from the download folder.
    public void CleanupUpdaterMsiLeftovers(string? currentUpdaterVersion, string? targetUpdaterVersion)
    {
        try
        {
            // Skipped on the same rule as the installer sweep: both versions must be non-blank.
            if (string.IsNullOrWhiteSpace(currentUpdaterVersion) || string.IsNullOrWhiteSpace(targetUpdaterVersion))
            {
                _logger.LogWarning("Skipping updater MSI leftover cleanup: missing {MissingParameter}",
                    DescribeMissingVersionParameters(nameof(currentUpdaterVersion), currentUpdaterVersion, nameof(targetUpdaterVersion), targetUpdaterVersion));
                return;
            }

            using var activity = _telemetry.StartActivity("Updater.CleanupUpdaterMsiLeftovers");

            var keepSet = BuildVersionKeepSet(currentUpdaterVersion, targetUpdaterVersion);

            var deletedMsis = 0;
            var errorsCount = 0;

            // Only MSI files whose name between this prefix and .msi is neither the current nor
            // the target version are removed.
            DeleteVersionedFiles("UiPathPlatform.", ".msi", keepSet, ref deletedMsis, ref errorsCount);

            activity?.SetTag("DeletedMsis", deletedMsis);
            activity?.SetTag("Errors", errorsCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Updater.CleanupUpdaterMsiLeftovers failed");
        }
    }

    // Versions that a leftover sweep must not delete.
    private static HashSet<string> BuildVersionKeepSet(string? currentVersion, string? targetVersion)
    {
        // The set ignores case, so for example 1.0.0-RC and 1.0.0-rc count as the same kept
        // version. Blank values are left out.
        var keepSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(currentVersion))
        {
            keepSet.Add(currentVersion);
        }

        if (!string.IsNullOrWhiteSpace(targetVersion))
        {
            keepSet.Add(targetVersion);
        }

        return keepSet;
    }

    /// <summary>
    /// Builds the text for the skip warning. When both values are blank it names both parameters
    /// joined by "and", otherwise it names the missing one. Callers only call it when at least one
    /// value is blank, so the case where neither is missing (which would return targetName) does
    /// not arise.
    /// </summary>
    private static string DescribeMissingVersionParameters(
        string currentName, string? currentValue,
        string targetName, string? targetValue)
    {
        var missingCurrent = string.IsNullOrWhiteSpace(currentValue);
        var missingTarget = string.IsNullOrWhiteSpace(targetValue);
        if (missingCurrent && missingTarget)
        {
            return $"{currentName} and {targetName}";
        }

        return missingCurrent ? currentName : targetName;
    }

    /// <summary>
    /// Adds to the caller's counters through ref, so the counts gathered here join those from the
    /// folder sweep. A missing download folder returns without counting an error.
    /// </summary>
    private void DeleteVersionedFiles(string prefix, string suffix, HashSet<string> keep, ref int deletedCount, ref int errors)
    {
        try
        {
            if (!_fileSystem.Directory.Exists(_applicationConstants.DownloadFolderPath))
            {
                return;
            }

            // TryExtractVersion checks the prefix and suffix again, so any file the search pattern
            // returns that does not exactly start with the prefix and end with the suffix is
            // skipped rather than deleted.
            foreach (var file in _fileSystem.Directory.EnumerateFiles(_applicationConstants.DownloadFolderPath, prefix + "*" + suffix))
            {
                var fileName = _fileSystem.Path.GetFileName(file);
                if (!TryExtractVersion(fileName, prefix, suffix, out var version))
                {
                    continue;
                }

                if (keep.Contains(version))
                {
                    continue;
                }

                try
                {
                    _fileSystem.File.Delete(file);
                    deletedCount++;
                    _logger.LogTrace("Removed leftover {File}", file);
                }
                catch (Exception ex)
                {
                    errors++;
                    _logger.LogWarning(ex, "Failed to remove leftover {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure partway through counts one error; deletions done before it
            // stay counted.
            errors++;
            _logger.LogWarning(ex, "Failed to enumerate Updater downloads folder for pattern {Prefix}*{Suffix}", prefix, suffix);
        }
    }

    /// <summary>
    /// Takes the text between the prefix and the suffix, comparing both ignoring case. For example,
    /// with prefix "P." and suffix ".zip", "P.2.1.zip" gives "2.1", while "P..zip" fails the length
    /// check because nothing lies between them.
    /// </summary>
    private static bool TryExtractVersion(string fileName, string prefix, string suffix, out string version)
    {
        version = string.Empty;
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

        // The length is the total minus both affixes: for "P.2.1.zip" that is 9 - 2 - 4 = 3
        // characters, starting at index 2.
        version = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - suffix.Length);
        return !string.IsNullOrEmpty(version);
    }

    /// <summary>
    /// Deletes the parent of the platform storage folder recursively, then the storage folder
    /// itself if it still exists. The second step only acts when the parent was null (a root path)
    /// or could not be deleted. Failures are logged and never thrown.
    /// </summary>
    private void DeleteFilesAndFolders()
    {
        var parentFolder = _fileSystem.Directory.GetParent(_applicationConstants.PlatformStorageFolder);
        if (parentFolder != null && _fileSystem.Directory.Exists(parentFolder.FullName))
        {
            try
            {
                _fileSystem.Directory.Delete(parentFolder.FullName, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete settings folder");
            }
        }

        // A recursive parent delete that succeeds also removes this folder, so the Exists check
        // normally skips this step.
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
