/*
 * Drives one platform version through an install state machine: InstallPlatform repeatedly calls
 * GetNextStep, which hands the download, installer, updater and package work to IPlatformService
 * and maps each outcome to the next PlatformStatus. After every transition the status is saved
 * through IStateManager under a per-version key. The constructor reads that key back, so a new
 * instance resumes from the last saved step. The loop stops at statuses treated as terminal,
 * including waiting states such as Delayed and Downloading, which a later call picks up. A run
 * that last ended in Error is retried only when the retry cooldown allows it for this updater
 * version, and telemetry tags record the first step that failed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Platform;

internal class Platform : IPlatform
{
    /// <summary>
    /// Both manifests are parsed once in the constructor, and each keeps its raw JSON text in
    /// OriginalJson next to the parsed object.
    /// </summary>
    private readonly PlatformInstallerManifestJson _platformInstallerJson;
    private readonly PlatformUpdaterManifestJson _updaterManifest;
    private readonly IStateManager _stateManager;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IMsiRetryCooldown _msiRetryCooldown;
    private readonly ITelemetry _telemetry;
    private readonly IPlatformService _platformService;
    private readonly ILogger<Platform> _logger;


    // Version of the platform
    public string PlatformVersion => _updaterManifest.Version;

    public string InstallerManifestPath { get; set; } = string.Empty;

    // The step where the platform update is
    public PlatformStatus Status { get; set; }

    /// <summary>
    /// Set to true only when a FirstInstall or UpgradePackages step returns
    /// SetupResult.InstallerFailed, and reset to false at the start of each InstallPlatform run.
    /// </summary>
    public bool LastInstallErrorFromInstaller { get; private set; }


    public IPlatform? PreviousPlatform { get; set; } = null;

    public Platform(string installerJson, string updaterJson, IStateManager stateManager,
        IDelayCoordinator delayCoordinator, IMsiRetryCooldown msiRetryCooldown,
        ITelemetry telemetry, IPlatformService platformService, ILogger<Platform> logger)
    {
        // A parse failure is not caught here, so malformed manifest JSON makes the constructor
        // throw before any state is read.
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
        // Restoring the cached status is best effort: any failure is logged at trace level and
        // Status keeps its default value.
        try
        {
            var cachedStatus = _stateManager.GetKeyData(GetUniqueStateKey());
            if (string.IsNullOrEmpty(cachedStatus) is false)
            {
                // Enum.Parse is case-sensitive and throws for a name that is not a PlatformStatus
                // member; the catch below absorbs that.
                Status = (PlatformStatus)Enum.Parse(typeof(PlatformStatus), cachedStatus);
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Can't get cached status for platform {PlatformVersion}", _updaterManifest.Version);
        }
    }

    private static T DeserializeJson<T>(string json) where T : class
    {
        var serializer = new DataContractJsonSerializer(typeof(T));
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        // The "as T" cast gives null when the result is not a T, and that case is turned into an
        // InvalidOperationException.
        return serializer.ReadObject(stream) as T ?? throw new InvalidOperationException();
    }


    // Retrieve version attributes
    public string InstallerVersion => _updaterManifest.InstallerMetadata.Version;

    public string UpdaterVersion => _updaterManifest.UpdaterMetadata.Version;

    /// <summary>
    /// This only sets Status in memory and does not save it, so the next InstallPlatform call on
    /// this instance is subject to the retry cooldown check.
    /// </summary>
    public void CancelOperation() => Status = PlatformStatus.Error;

    public async Task InstallPlatform(IPlatform? currentPlatform, bool allowUpdaterUpdates, bool interactive, string? callerId)
    {
        // Without a current platform, the step after InstallUpdater or Restarting is FirstInstall
        // instead of UpgradePackages.
        bool firstInstall = currentPlatform is null;
        using var installPlatformActivity = _telemetry.StartActivity("Updater.InstallPlatform");

        installPlatformActivity?.SetTag("FirstInstall", firstInstall);
        installPlatformActivity?.SetTag("AllowUpdaterUpdates", allowUpdaterUpdates);
        installPlatformActivity?.SetTag("Interactive", interactive);
        installPlatformActivity?.SetTag("InitialStatus", Status);

        _logger.LogTrace("firstInstall: {firstInstall} allowUpdaterUpdates: {allowUpdaterUpdates} interactive: {interactive}", firstInstall, allowUpdaterUpdates, interactive);

        if (Status == PlatformStatus.Error)
        {
            // The cooldown is keyed by the updater version, so a failed platform is not retried
            // until IMsiRetryCooldown allows that version again.
            if (_msiRetryCooldown.CanRetry(UpdaterVersion) is false)
            {
                _logger.LogInformation("Previous installation failed for updater {UpdaterVersion}; waiting for retry cooldown", UpdaterVersion);
                return;
            }

            _logger.LogWarning("Previous platform installation attempt failed; retrying");
            // Resetting to NotInstalled restarts the whole sequence from the download step rather
            // than from the step that failed.
            Status = PlatformStatus.NotInstalled;
        }

        // Holds the status that was running when Error first appeared. For example, if
        // InstallInstaller returns Error, failedStep becomes InstallInstaller.
        PlatformStatus? failedStep = null;
        LastInstallErrorFromInstaller = false;
        try
        {
            // loop until a final state is reached
            do
            {
                var prevStatus = Status;
                var actualStatus = await GetNextStep(currentPlatform, Status, firstInstall, allowUpdaterUpdates, interactive, callerId);
                Status = actualStatus;
                if (Status == PlatformStatus.Error && failedStep is null)
                {
                    failedStep = prevStatus;
                }
                _logger.LogInformation("Status change for platform {PlatformVersion}: {PreviousStatus} -> {CurrentStatus}", _updaterManifest.Version, prevStatus, Status);
                // The status is saved after every transition, terminal ones included, so an
                // interrupted run resumes from its last completed step.
                _stateManager.AddKeyData(GetUniqueStateKey(), Status.ToString());
            }
            while (IsTerminalStatus(Status) is false);
        } 
        finally
        {
            // Because this block is in a finally, the final status is tagged even when GetNextStep
            // throws and the exception propagates.
            _logger.LogTrace("FinalStatus: {FinalStatus}", Status);
            installPlatformActivity?.SetTag("FinalStatus", Status);
            if (Status == PlatformStatus.Error)
            {
                installPlatformActivity?.SetTag("FailedStep", failedStep);
                installPlatformActivity?.SetTag("LastInstallErrorFromInstaller", LastInstallErrorFromInstaller);
                installPlatformActivity?.SetStatus(ActivityStatusCode.Error, $"Failed at step {failedStep}");
            }
            else
            {
                installPlatformActivity?.SetStatus(ActivityStatusCode.Ok);
            }
        }
    }

    public void PrepareUnattendedInstall()
    {
        // Jumps straight to package upgrade and skips the download, installer and updater steps.
        // The new status is not saved until the next InstallPlatform transition.
        Status = PlatformStatus.UpgradePackages;
    }

    private string GetUniqueStateKey() => GetUniqueStateKey(_updaterManifest.Version);

    /// <summary>
    /// For example, version "1.2.3" gives the key "PLATFORM_1.2.3_STATE". It is public static so
    /// the key can be built without a Platform instance.
    /// </summary>
    public static string GetUniqueStateKey(string platformVersion) => $"PLATFORM_{platformVersion}_STATE";

    /// <summary>
    /// Delayed, Downloading, Restarting and UpdateReady end the current loop without being final. A
    /// later InstallPlatform call continues from them through GetNextStep.
    /// </summary>
    private bool IsTerminalStatus(PlatformStatus status)
    {
        return status == PlatformStatus.Completed ||
               status == PlatformStatus.Error ||
               status == PlatformStatus.Restarting ||
               status == PlatformStatus.Delayed ||
               status == PlatformStatus.Downloading ||
               status == PlatformStatus.UpdateReady;
    }

    /// <summary>
    /// Runs one step for currentStep and returns the status that follows it. Service calls that
    /// return false, or any unmatched SetupResult, lead to Error.
    /// </summary>
    private async Task<PlatformStatus> GetNextStep(IPlatform? currentPlatform, PlatformStatus currentStep, bool firstInstall, bool allowUpdaterUpdates, bool interactive, string? callerId)
    {
        switch (currentStep)
        {
            case PlatformStatus.NotInstalled:
                return PlatformStatus.DownloadUpdaterAndInstaller;
            case PlatformStatus.DownloadUpdaterAndInstaller:
                if (await _platformService.DownloadUpdaterAndInstaller(this) is false)
                {
                    return PlatformStatus.Error;
                }
                return PlatformStatus.InstallInstaller;
            case PlatformStatus.InstallInstaller:
                if (await _platformService.InstallInstaller(currentPlatform, this) is false)
                {
                    return PlatformStatus.Error;
                }
                return PlatformStatus.InstallUpdater;
            case PlatformStatus.InstallUpdater:
                // The updater is installed only when the service reports it is needed. If updater
                // updates are disallowed in that case, the run fails.
                if (_platformService.IsUpdaterUpdateNeeded(_updaterManifest.UpdaterMetadata.Version))
                {
                    if (allowUpdaterUpdates is false)
                    {
                        return PlatformStatus.Error;
                    }

                    if (await _platformService.InstallUpdater(this, interactive, firstInstall, callerId))
                    {
                        // Restarting is terminal. On the next run, the Restarting case continues
                        // with FirstInstall or UpgradePackages.
                        return PlatformStatus.Restarting;
                    }
                    return PlatformStatus.Error;
                }

                return firstInstall ? PlatformStatus.FirstInstall : PlatformStatus.UpgradePackages;
            case PlatformStatus.Delayed:
                // While the delay coordinator refuses, the status stays Delayed, which is
                // terminal, so each call re-checks it once and returns.
                if (_delayCoordinator.CanProceed() is false)
                {
                    return PlatformStatus.Delayed;
                }
                return PlatformStatus.UpgradePackages;
            case PlatformStatus.Restarting:
                return firstInstall ? PlatformStatus.FirstInstall : PlatformStatus.UpgradePackages;            
            // Downloading runs UpgradePackages again, so each later call checks once more on an
            // asynchronous download that was started earlier.
            case PlatformStatus.Downloading:
            case PlatformStatus.UpgradePackages:
                var result = await _platformService.UpgradePackages(currentPlatform, this);
                if(result == SetupResult.Success)
                {
                    return PlatformStatus.Completed;
                }
                else if(result == SetupResult.Delay)
                {
                    return PlatformStatus.Delayed;
                }
                else if(result == SetupResult.AsyncDownload)
                {
                    return PlatformStatus.Downloading;
                }
                else if (result == SetupResult.UpdateReady)
                {
                    return PlatformStatus.UpdateReady;
                }
                else if (result == SetupResult.InstallerFailed)
                {
                    // InstallerFailed still falls through to Error; the flag only marks that the
                    // installer itself reported the failure.
                    LastInstallErrorFromInstaller = true;
                }
                return PlatformStatus.Error;
            case PlatformStatus.UpdateReady:
                return PlatformStatus.UpdateReady;
            case PlatformStatus.FirstInstall:
                result = await _platformService.FirstInstall(this, interactive, callerId);
                if (result == SetupResult.Success)
                {
                    return PlatformStatus.Completed;
                }
                else if (result == SetupResult.InstallerFailed)
                {
                    LastInstallErrorFromInstaller = true;
                }
                return PlatformStatus.Error;
            // These return themselves. A run that starts at Completed makes one pass, saves
            // Completed again and stops.
            case PlatformStatus.Completed:
            case PlatformStatus.Error:
                return currentStep;
            default:
                // Any status without a case, such as one parsed from saved state, throws;
                // InstallPlatform's finally block still tags the final status.
                throw new InvalidDataException($"Invalid platform status: {currentStep}");
        }
    }

    public string GetUpdaterPackageName() => _updaterManifest.GetUpdaterPackageName();

    public string GetInstallerPackageName() => _updaterManifest.GetInstallerPackageName();

    public UpdaterMetadata GetUpdaterMetadata() => _updaterManifest.UpdaterMetadata;

    public InstallerMetadata GetInstallerMetadata() => _updaterManifest.InstallerMetadata;
}
