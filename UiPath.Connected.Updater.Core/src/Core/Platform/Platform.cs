/*
 * Drives one platform version through its install as a state machine that can resume later. The
 * constructor parses both manifests and restores the last status saved for this version from the
 * state manager. Each InstallPlatform call then asks GetNextStep for the next status, saves it
 * under a per-version key, and stops at the first status IsTerminalStatus accepts.
 * IPlatformService does the work of each step: downloads, installer and updater setup, package
 * upgrade and first install. The delay coordinator and the MSI retry cooldown decide when a
 * delayed or failed install may continue, and telemetry records the initial status, final status
 * and failed step of each call.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Platform;

/// <summary>
/// Downloads the updater and installer, installs them
/// and upgrades the platform packages, step by step
/// </summary>
internal class Platform : IPlatform
{
    private readonly PlatformInstallerManifestJson _platformInstallerJson;
    /// <summary>
    /// Source of PlatformVersion, both package names, both metadata objects and the state key, so
    /// every version this object reports comes from the updater manifest.
    /// </summary>
    private readonly PlatformUpdaterManifestJson _updaterManifest;

    private readonly IStateManager _stateManager;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IMsiRetryCooldown _msiRetryCooldown;
    private readonly ITelemetry _telemetry;
    private readonly IPlatformService _platformService;
    private readonly ILogger<Platform> _logger;

    public string InstallerManifestPath { get; set; } = string.Empty;
    public string PlatformVersion => _updaterManifest.Version;
    public PlatformStatus Status { get; set; }
    public bool LastInstallErrorFromInstaller { get; private set; }
    public bool SilentUpgrade { get; set; }
    public bool NotifyUpgradeResult { get; set; }
    public IPlatform? PreviousPlatform { get; set; }

    /// <summary>
    /// Throws if either JSON string cannot be deserialized into its manifest type, so no Platform
    /// exists without both manifests; the raw strings are kept on the parsed objects as
    /// OriginalJson.
    /// </summary>
    public Platform(string installerJson, string updaterJson, IStateManager stateManager, IDelayCoordinator delayCoordinator, IMsiRetryCooldown msiRetryCooldown, ITelemetry telemetry, IPlatformService platformService, ILogger<Platform> logger)
    {
        _platformInstallerJson = DeserializeJson<PlatformInstallerManifestJson>(installerJson);
        _platformInstallerJson.OriginalJson = installerJson;
        _updaterManifest = DeserializeJson<PlatformUpdaterManifestJson>(updaterJson);
        _updaterManifest.OriginalJson = updaterJson;
        _stateManager = stateManager;
        _delayCoordinator = delayCoordinator;
        _msiRetryCooldown = msiRetryCooldown;
        _telemetry = telemetry;
        _platformService = platformService;
        _logger = logger;

        try
        {
            // Restores the status saved by an earlier InstallPlatform run for this version, so a
            // run that stopped at Restarting or Delayed continues from there. A null or empty
            // value leaves Status at the enum's default; a value Enum.Parse rejects, or a failure
            // in the state manager, is only logged at trace level.
            var s = _stateManager.GetKeyData(GetUniqueStateKey());
            if (!string.IsNullOrEmpty(s))
            {
                Status = (PlatformStatus)Enum.Parse(typeof(PlatformStatus), s);
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Can't get cached status for platform {PlatformVersion}", _updaterManifest.Version);
        }
    }

    /// <summary>
    /// Reads the JSON as UTF-8 bytes through DataContractJsonSerializer; a result that is null or
    /// not a T throws InvalidOperationException instead of being returned.
    /// </summary>
    private static T DeserializeJson<T>(string json) where T : class
    {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var obj = ser.ReadObject(ms) as T;
        if (obj is null)
        {
            throw new InvalidOperationException();
        }

        return obj;
    }

    #region Metadata interface methods

    public string InstallerVersion => _updaterManifest.InstallerMetadata.Version;
    public string UpdaterVersion => _updaterManifest.UpdaterMetadata.Version;

    #endregion

    #region Public interface methods

    /// <summary>
    /// Marks the platform as failed; the next InstallPlatform call then passes through the retry
    /// cooldown check before starting again from NotInstalled.
    /// </summary>
    public void CancelOperation()
    {
        Status = PlatformStatus.Error;
    }

    /// <summary>
    /// Example of an upgrade where currentPlatform is set, the updater is already current and
    /// packages succeed: NotInstalled -&gt; DownloadUpdaterAndInstaller -&gt; InstallInstaller
    /// -&gt; InstallUpdater -&gt; UpgradePackages -&gt; Completed, with each transition saved. When
    /// the updater itself must be installed, the call stops at Restarting and a later call
    /// continues to UpgradePackages or FirstInstall.
    /// </summary>
    public async Task InstallPlatform(IPlatform? currentPlatform, bool allowUpdaterUpdates, bool interactive, string callerId)
    {
        // A null currentPlatform means nothing is installed yet; this flag chooses between the
        // FirstInstall and UpgradePackages branches.
        bool firstInstall = currentPlatform == null;
        var installPlatformActivity = _telemetry.StartActivity("Updater.InstallPlatform");
        try
        {
            installPlatformActivity?.SetTag("FirstInstall", firstInstall);
            installPlatformActivity?.SetTag("AllowUpdaterUpdates", allowUpdaterUpdates);
            installPlatformActivity?.SetTag("Interactive", interactive);
            installPlatformActivity?.SetTag("InitialStatus", Status);
            _logger.LogTrace("firstInstall: {firstInstall} allowUpdaterUpdates: {allowUpdaterUpdates} interactive: {interactive}", firstInstall, allowUpdaterUpdates, interactive);

            // A saved Error is retried only when the cooldown allows it for this updater version.
            // Otherwise the call returns early, leaving Status at Error and the activity without
            // FinalStatus or FailedStep tags.
            if (Status == PlatformStatus.Error)
            {
                if (!_msiRetryCooldown.CanRetry(UpdaterVersion))
                {
                    _logger.LogInformation("Previous installation failed for updater {UpdaterVersion}; waiting for retry cooldown", UpdaterVersion);
                    return;
                }

                _logger.LogWarning("Previous platform installation attempt failed; retrying");
                // The retry starts again from NotInstalled, so the download and installer steps
                // are repeated instead of resuming the step that failed.
                Status = PlatformStatus.NotInstalled;
            }

            // Records the status whose step produced Error, for the FailedStep tag; it stays null
            // when the call ends without an error.
            PlatformStatus? failedStep = null;
            // Reset on each call so the flag reflects only a failure from this run; FailInstaller
            // sets it.
            LastInstallErrorFromInstaller = false;
            try
            {
                // The body runs at least once, so a status that is already terminal, such as
                // Completed or Delayed, still passes through GetNextStep and is saved again; this
                // is how Delayed gets rechecked.
                do
                {
                    var previousStatus = Status;
                    Status = await GetNextStep(currentPlatform, Status, firstInstall, allowUpdaterUpdates, interactive, callerId);
               
                    if (Status == PlatformStatus.Error && failedStep is null)
                    {
                        failedStep = previousStatus;
                    }
               
                    _logger.LogInformation("Status change for platform {PlatformVersion}: {PreviousStatus} -> {CurrentStatus}", _updaterManifest.Version, previousStatus, Status);
                    // Saving after every transition lets a new Platform instance pick up the last
                    // status in its constructor after a process restart.
                    _stateManager.AddKeyData(GetUniqueStateKey(), Status.ToString());
                }
                while (!IsTerminalStatus(Status));
            }
            finally
            {
                // This finally tags the activity even when GetNextStep throws, for example on an
                // unhandled status; Status then still holds the value from before the step that
                // threw.
                _logger.LogTrace("FinalStatus: {FinalStatus}", Status);
                installPlatformActivity?.SetTag("FinalStatus", Status);
                
                if (Status == PlatformStatus.Error)
                {
                    installPlatformActivity?.SetTag("FailedStep", failedStep);
                    installPlatformActivity?.SetTag("LastInstallErrorFromInstaller", LastInstallErrorFromInstaller);
                    installPlatformActivity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, $"Failed at step {failedStep}");
                }
                else
                {
                    installPlatformActivity?.SetStatus(System.Diagnostics.ActivityStatusCode.Ok);
                }
            }
        }
        finally
        {
            installPlatformActivity?.Dispose();
        }
    }

    /// <summary>
    /// Skips the download and installer steps: the next InstallPlatform call goes straight to the
    /// package upgrade.
    /// </summary>
    public void PrepareUnattendedInstall()
    {
        Status = PlatformStatus.UpgradePackages;
    }

    #endregion
    #region Private statics
    private string GetUniqueStateKey()
    {
        return GetUniqueStateKey(_updaterManifest.Version);
    }

    /// <summary>
    /// Example: version 1.4.0 gives the key PLATFORM_1.4.0_STATE, so each platform version keeps
    /// its own saved status.
    /// </summary>
    public static string GetUniqueStateKey(string platformVersion)
    {
        return "PLATFORM_" + platformVersion + "_STATE";
    }

    #endregion

    /// <summary>
    /// Statuses that end the current InstallPlatform call. Apart from Completed and Error, the
    /// other five stay in Status and the next call resumes from them: Restarting maps to
    /// FirstInstall or UpgradePackages, Delayed is rechecked, Downloading and WaitingForUser rerun
    /// the upgrade, and UpdateReady maps to itself.
    /// </summary>
    private bool IsTerminalStatus(PlatformStatus status)
    {
        return  status == PlatformStatus.Completed ||
                status == PlatformStatus.Error ||
                status == PlatformStatus.Restarting ||
                status == PlatformStatus.Delayed ||
                status == PlatformStatus.Downloading ||
                status == PlatformStatus.UpdateReady ||
                status == PlatformStatus.WaitingForUser;
    }

    /// <summary>
    /// Performs the work for currentStep and returns the status that follows it; a failing service
    /// call maps to Error instead of throwing.
    /// </summary>
    private async Task<PlatformStatus> GetNextStep(IPlatform? currentPlatform, PlatformStatus currentStep, bool firstInstall, bool allowUpdaterUpdates, bool interactive, string callerId)
    {
        switch (currentStep)
        {
            case PlatformStatus.NotInstalled:
                return PlatformStatus.DownloadUpdaterAndInstaller;

            case PlatformStatus.DownloadUpdaterAndInstaller:
                if (!await _platformService.DownloadUpdaterAndInstaller(this))
                {
                    return PlatformStatus.Error;
                }

                return PlatformStatus.InstallInstaller;

            case PlatformStatus.InstallInstaller:
                if (!await _platformService.InstallInstaller(currentPlatform, this))
                {
                    return PlatformStatus.Error;
                }

                return PlatformStatus.InstallUpdater;

            case PlatformStatus.InstallUpdater:
                // Unknown means the check could not decide and is treated as failure. Needed with
                // allowUpdaterUpdates false also ends in Error instead of going on to the
                // packages.
                var result = _platformService.CheckUpdaterUpdate(_updaterManifest.UpdaterMetadata.Version);
                if (result == UpdaterUpdateCheck.Unknown)
                {
                    return PlatformStatus.Error;
                }

                if (result == UpdaterUpdateCheck.Needed)
                {
                    if (!allowUpdaterUpdates)
                    {
                        return PlatformStatus.Error;
                    }

                    bool res = await _platformService.InstallUpdater(this, interactive, firstInstall, callerId);
                    // A successful updater install stops the call at Restarting; package work
                    // continues only on a later call.
                    return res ? PlatformStatus.Restarting : PlatformStatus.Error;
                }

                if (firstInstall)
                {
                    return PlatformStatus.FirstInstall;
                }

                return PlatformStatus.UpgradePackages;

            case PlatformStatus.Delayed:
                // Returns Delayed again while the coordinator refuses, which ends the call with
                // only the status saved.
                if (!_delayCoordinator.CanProceed())
                {
                    return PlatformStatus.Delayed;
                }

                return PlatformStatus.UpgradePackages;

            case PlatformStatus.Restarting:
                if (firstInstall)
                {
                    return PlatformStatus.FirstInstall;
                }

                return PlatformStatus.UpgradePackages;

            case PlatformStatus.Downloading:
            case PlatformStatus.UpgradePackages:
            case PlatformStatus.WaitingForUser:
                // Downloading and WaitingForUser rerun the upgrade, so a call after an async
                // download or a deferral asks the service again. The result picks the next status:
                // Delay gives Delayed, AsyncDownload gives Downloading, and any result not listed
                // gives Error.
                SetupResult setupResult = await _platformService.UpgradePackages(currentPlatform, this);

                return setupResult switch
                {
                    SetupResult.Success => PlatformStatus.Completed,
                    SetupResult.Delay => PlatformStatus.Delayed,
                    SetupResult.AsyncDownload => PlatformStatus.Downloading,
                    SetupResult.UpdateReady => PlatformStatus.UpdateReady,
                    SetupResult.DeferredNobodyPresent => PlatformStatus.WaitingForUser,
                    SetupResult.InstallerFailed => FailInstaller(),
                    _ => PlatformStatus.Error
                };

            // GetNextStep never moves on from UpdateReady.
            case PlatformStatus.UpdateReady:
                return PlatformStatus.UpdateReady;

            case PlatformStatus.FirstInstall:
                var installResult = await _platformService.FirstInstall(this, interactive, callerId);
                return installResult switch
                {
                    SetupResult.Success => PlatformStatus.Completed,
                    SetupResult.InstallerFailed => FailInstaller(),
                    _ => PlatformStatus.Error
                };

            // These statuses map to themselves, so a repeated call only saves them again.
            case PlatformStatus.Completed:
            case PlatformStatus.Error:
                return currentStep;

            // Any status not handled above throws InvalidDataException, which propagates out of
            // InstallPlatform.
            default:
                throw new InvalidDataException($"Invalid platform status: {currentStep}");
        }

        // Marks the Error as coming from the installer; InstallPlatform reports this as the
        // LastInstallErrorFromInstaller tag.
        PlatformStatus FailInstaller()
        {
            LastInstallErrorFromInstaller = true;
            return PlatformStatus.Error;
        }
    }

    public string GetUpdaterPackageName()
    {
        return _updaterManifest.GetUpdaterPackageName();
    }

    public string GetInstallerPackageName()
    {
        return _updaterManifest.GetInstallerPackageName();
    }

    public UpdaterMetadata GetUpdaterMetadata()
    {
        return _updaterManifest.UpdaterMetadata;
    }

    public InstallerMetadata GetInstallerMetadata()
    {
        return _updaterManifest.InstallerMetadata;
    }
}
