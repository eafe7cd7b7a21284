/*
 * Finds the newest platform the configured channel offers and returns it as a stored platform,
 * creating one from fetched manifests when storage lacks it. GetPlatform shares one in-flight
 * check between concurrent callers. The core reads the channel name and url from configuration and
 * asks the definition provider for the latest definition. It then tries storage, then the
 * currently installed version, and finally the installer and updater manifests, in that order.
 * Manifest and creation failures, including signature errors, are returned as failure results
 * carrying a reason.
 */
using Microsoft.Extensions.Logging;

using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;

using IPlatformRepository = UiPath.Connected.Updater.Core.Platform.IPlatformRepository;

namespace UiPath.Connected.Updater.Core.Online;

internal class UpdateChecker(
    IPlatformDefinitionProvider platformDefinitionProvider,
    IPlatformRepository platformStorage,
    IConfigurationProvider configurationProvider,
    IUpdaterService updaterService,
    // Microsoft.Extensions.Logging.ILogger, Trace-backed through TraceLogger.
    ILogger<UpdateChecker> logger) : IUpdateChecker
{
    /// <summary>
    /// Task of the check now running, or of the last one; read and replaced only under
    /// _inFlightGate.
    /// </summary>
    private Task<PlatformRetrievalResult>? _inFlightCheck;
    private readonly object _inFlightGate = new();

    public Task<PlatformRetrievalResult> GetPlatform()
    {
        // Callers arriving while a check runs get the same task; after it completes, the next call
        // starts a fresh check, so no result outlives one run. The lock makes the test and the
        // replacement one step, so two callers cannot start two checks.
        lock (_inFlightGate)
        {
            if (_inFlightCheck is null || _inFlightCheck.IsCompleted)
            {
                _inFlightCheck = GetPlatformCore();
            }

            return _inFlightCheck;
        }
    }

    private async Task<PlatformRetrievalResult> GetPlatformCore()
    {
        var retrieval = await GetLatestDefinition();
        var platformDefinition = retrieval.Segment;
        // Only PolicyCappedAllVersions maps to PolicyCapped; every other reason becomes Other.
        if (platformDefinition == null)
        {
            // The definition fetch cannot attribute a failure from where it stops; the reason
            // carried here is what lets it be recorded as what it was.
            return PlatformRetrievalResult.Failure(
                retrieval.Reason == PlatformDefinitionFailureReason.PolicyCappedAllVersions
                    ? PlatformRetrievalError.PolicyCapped
                    : PlatformRetrievalError.Other);
        }

        var platformVersion = platformDefinitionProvider.GetPlatformVersion(platformDefinition);
        // A version already in storage is returned as is, without fetching manifests.
        var platform = platformStorage.GetPlatform(platformVersion);
        if (platform != null)
        {
            return PlatformRetrievalResult.Success(platform);
        }

        // The candidate is already what runs here; no manifests need to be fetched for it.
        if (string.Equals(platformStorage.GetCurrentPlatformVersion(), platformVersion, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogTrace(
                "Candidate platform {candidateVersion} already installed; skipping manifest fetch.",
                platformVersion);
            return PlatformRetrievalResult.Failure(PlatformRetrievalError.AlreadyUpToDate);
        }

        try
        {
            // Both manifests must arrive; either being null, or Create yielding null, is reported
            // as Other.
            var installerManifestJson = await platformDefinitionProvider.GetInstallerManifestJson(platformDefinition);
            var updaterManifestJson = await platformDefinitionProvider.GetUpdaterManifestJson(platformDefinition);
            if (installerManifestJson == null || updaterManifestJson == null)
            {
                return PlatformRetrievalResult.Failure(PlatformRetrievalError.Other);
            }

            var newPlatform = platformStorage.Create(installerManifestJson.OriginalJson, updaterManifestJson.OriginalJson);
            if (newPlatform == null)
            {
                return PlatformRetrievalResult.Failure(PlatformRetrievalError.Other);
            }

            return PlatformRetrievalResult.Success(newPlatform);
        }
        catch (SignatureValidationException e)
        {
            // This catch comes before the general one so that a bad signature gets its own error
            // kind instead of Other.
            logger.LogError(e, "Signature validation failed on a JSON file");
            return PlatformRetrievalResult.Failure(PlatformRetrievalError.SignatureValidationFailed);
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while retrieving the latest platform from the channel");
            return PlatformRetrievalResult.Failure(PlatformRetrievalError.Other);
        }
    }

    private async Task<PlatformDefinitionRetrieval> GetLatestDefinition()
    {
        var config = configurationProvider.GetConfiguration();
        // The installation id from IUpdaterService is passed along with the configured channel
        // name and url.
        return await platformDefinitionProvider.GetLatestDefinitionDetailed(config.ChannelName, config.ChannelsDownloadURL, updaterService.GetInstallationId());
    }
}
