/*
 * Resolves which platform the updater should move to on the configured channel. GetPlatform shares
 * one running check among concurrent callers. The check reads the channel from configuration and
 * asks the definition provider for the latest definition for this installation. It then returns a
 * platform already in storage, reports up-to-date when the candidate is the current version, or
 * fetches both manifests and stores a new platform. Errors in the manifest step come back as
 * failure results, not exceptions.
 */
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core
{
    internal class UpdateChecker : IUpdateChecker
    {
        private readonly IPlatformDefinitionProvider platformDefinitionProvider;
        private readonly IPlatformRepository platformStorage;
        private readonly IConfigurationProvider configurationProvider;
        private readonly Api.IUpdaterService updaterService;
        private readonly ILogger<UpdateChecker> logger;

        // Single-flight: a dispatch arriving while a check is running awaits that check's
        // result instead of starting its own.
        private Task<PlatformRetrievalResult>? _inFlightCheck;
        /// <summary>
        /// Guards every read and write of _inFlightCheck, so two callers cannot both see a null or
        /// finished task and each start a check.
        /// </summary>
        private readonly object _inFlightGate = new object();

        public UpdateChecker(
            IPlatformDefinitionProvider platformDefinitionProvider,
            IPlatformRepository platformStorage,
            IConfigurationProvider configurationProvider,
            Api.IUpdaterService updaterService,
            ILogger<UpdateChecker> logger)
        {
            this.platformDefinitionProvider = platformDefinitionProvider;
            this.platformStorage = platformStorage;
            this.configurationProvider = configurationProvider;
            this.updaterService = updaterService;
            this.logger = logger;
        }

        public Task<PlatformRetrievalResult> GetPlatform()
        {
            lock (_inFlightGate)
            {
                // A completed task is replaced, so results are never reused after their check
                // ends; the next call, even after a fault, starts a fresh check. GetPlatformCore
                // runs synchronously inside the lock until its first pending await.
                if (_inFlightCheck == null || _inFlightCheck.IsCompleted)
                {
                    _inFlightCheck = GetPlatformCore();
                }

                return _inFlightCheck;
            }
        }

        private async Task<PlatformRetrievalResult> GetPlatformCore()
        {
            // This call sits outside the try below, so an exception from the definition lookup
            // faults the shared task for every caller awaiting it.
            PlatformDefinitionRetrieval definitionResult = await GetLatestDefinition();
            PlatformDefinitionSegment platformDefinition = definitionResult.Segment;
            // Any reason other than the policy cap, including none, maps to FeedUnavailable.
            if (platformDefinition == null)
            {
                // A policy cap leaves nothing to install: surface it as a distinct status
                // instead of falling back to the previously installed platform.
                return PlatformRetrievalResult.Failure(
                    definitionResult.Reason == PlatformDefinitionFailureReason.PolicyCappedAllVersions
                        ? PlatformRetrievalError.PolicyCapped
                        : PlatformRetrievalError.FeedUnavailable);
            }

            string candidateVersion = platformDefinitionProvider.GetPlatformVersion(platformDefinition);
            // A platform already stored for this exact version is returned with no network fetch.
            IPlatform? localPlatform = platformStorage.GetPlatform(candidateVersion);
            if (localPlatform != null)
            {
                return PlatformRetrievalResult.Success(localPlatform);
            }

            // Reached only when storage has no entry for the candidate, and the comparison ignores
            // case; for example, current '1.2.0' and candidate '1.2.0' give AlreadyUpToDate.
            if (string.Equals(platformStorage.GetCurrentPlatformVersion(), candidateVersion, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogTrace("Candidate platform {candidateVersion} already installed; skipping manifest fetch.", candidateVersion);
                return PlatformRetrievalResult.Failure(PlatformRetrievalError.AlreadyUpToDate);
            }

            try
            {
                // The installer manifest is fetched before the updater manifest. A throw from
                // either lands in the catches below, and a null from either is reported as Other.
                PlatformInstallerManifestJson installerJson =
                    await platformDefinitionProvider.GetInstallerManifestJson(platformDefinition);
                PlatformUpdaterManifestJson updaterJson =
                    await platformDefinitionProvider.GetUpdaterManifestJson(platformDefinition);
                if (installerJson == null || updaterJson == null)
                {
                    return PlatformRetrievalResult.Failure(PlatformRetrievalError.Other);
                }

                // Storage receives the original JSON text of both manifests, not the parsed
                // objects; a null return is reported as Other.
                IPlatform? platform = platformStorage.Create(installerJson.OriginalJson, updaterJson.OriginalJson);
                return platform == null
                    ? PlatformRetrievalResult.Failure(PlatformRetrievalError.Other)
                    : PlatformRetrievalResult.Success(platform);
            }
            catch (SignatureValidationException e)
            {
                // This catch must stay ahead of the general one, or signature failures would be
                // reported as Other.
                logger.LogError(e, "Signature validation failed on a JSON file");
                return PlatformRetrievalResult.Failure(PlatformRetrievalError.SignatureValidationFailed);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while retrieving the latest platform from the channel");
                return PlatformRetrievalResult.Failure(PlatformRetrievalError.Other);
            }
        }

        private async Task<PlatformDefinitionRetrieval> GetLatestDefinition()
        {
            Configuration currentConfiguration = configurationProvider.GetConfiguration();
            // Configuration is read fresh on each check, so a channel change takes effect on the
            // next check.
            return await platformDefinitionProvider.GetLatestDefinitionDetailed(
                currentConfiguration.ChannelName,
                currentConfiguration.ChannelsDownloadURL,
                updaterService.GetInstallationId());
        }
    }
}
