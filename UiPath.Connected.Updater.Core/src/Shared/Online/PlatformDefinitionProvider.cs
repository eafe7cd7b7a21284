/*
 * Fetches a channel's platform definition, reads it as v1 or v2, and picks the current or previous
 * platform by rollout check. It then applies the group-policy maximum version, which may
 * substitute a lower installable version. EnsureUpToDate on the channel provider has to run before
 * its PlatformDefinitionURL, ArtifactDownloadRoot or PlatformManifestDownloadRoot are read. The
 * manifest getters use whatever roots the last refresh left. GetLatestDefinitionDetailed logs
 * every exception and reports it as Unavailable, while the manifest getters let exceptions
 * propagate.
 */
using UiPath.Connected.Updater.Shared.Online.DataModels;
using UiPath.Connected.Updater.Shared.Extensions;

using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NuGet.Versioning;

namespace UiPath.Connected.Updater.Shared.Online;

internal class PlatformDefinitionProvider : IPlatformDefinitionProvider
{
    private readonly IChannelProvider _channelProvider;
    private readonly IOnlineClient _onlineClient;
    private readonly Rollout.IRolloutChecker _rolloutChecker;
    private readonly GroupPolicy.IGroupPolicyService _groupPolicyService;

    public PlatformDefinitionProvider(
        IChannelProvider channelProvider,
        IOnlineClient onlineClient,
        Rollout.IRolloutChecker rolloutChecker,
        GroupPolicy.IGroupPolicyService groupPolicyService)
    {
        _channelProvider = channelProvider;
        _onlineClient = onlineClient;
        _rolloutChecker = rolloutChecker;
        _groupPolicyService = groupPolicyService;
    }

    public async Task<PlatformDefinitionSegment> GetLatestDefinition(string channelName, string channelsList, string installationId)
    {
        // The failure reason is dropped here, so a policy cap and an outage both come back as
        // null.
        var retrieval = await GetLatestDefinitionDetailed(channelName, channelsList, installationId).ConfigureAwait(false);
        return retrieval.Segment;
    }

    public async Task<PlatformDefinitionRetrieval> GetLatestDefinitionDetailed(string channelName, string channelsList, string installationId)
    {
        try
        {
            // Refreshes the channel data that PlatformDefinitionURL is read from on the next line.
            await _channelProvider.EnsureUpToDate(channelName, channelsList).ConfigureAwait(false);
            var definitionJson = await _onlineClient.GetTextResponse(_channelProvider.PlatformDefinitionURL).ConfigureAwait(false);
            // An empty or null body is reported as Unavailable without parsing.
            if (string.IsNullOrEmpty(definitionJson))
            {
                return Unavailable();
            }
            // Any result type other than the two handled below falls to the default case and is
            // Unavailable.
            var definition = PlatformDefinitionFactory.FromJson(definitionJson);

            PlatformDefinitionSegment currentPlatform;
            PlatformDefinitionSegment previousPlatform;
            int rolloutPercentage;
            List<string> installableVersions;

            switch (definition)
            {
                case PlatformDefinitionV2Json v2:
                    currentPlatform = v2.CurrentPlatform;
                    previousPlatform = v2.PreviousPlatform;
                    rolloutPercentage = v2.RolloutPercentage;
                    // Null Platforms gives an empty list, and entries that are null or have no
                    // Version are skipped.
                    installableVersions = v2.Platforms?
                        .Where(p => !string.IsNullOrEmpty(p?.Version))
                        .Select(p => p.Version)
                        .ToList() ?? new List<string>();
                    break;
                // v1 has no history list, so the installable versions are just the current and
                // previous platform versions that can be read.
                case PlatformDefinitionJson v1:
                    currentPlatform = v1.CurrentPlatform;
                    previousPlatform = v1.PreviousPlatform;
                    rolloutPercentage = v1.RolloutPercentage;
                    installableVersions = new List<string>();
                    var v1Latest = GetPlatformVersion(currentPlatform);
                    if (!string.IsNullOrEmpty(v1Latest))
                    {
                        installableVersions.Add(v1Latest);
                    }
                    if (previousPlatform != null)
                    {
                        var v1Previous = GetPlatformVersion(previousPlatform);
                        if (!string.IsNullOrEmpty(v1Previous))
                        {
                            installableVersions.Add(v1Previous);
                        }
                    }
                    break;
                default:
                    return Unavailable();
            }

            // A null current platform throws inside GetPlatformVersion, and the catch reports that
            // as Unavailable.
            var latestVersion = GetPlatformVersion(currentPlatform);
            var isLatestAllowed = _rolloutChecker.CanInstallPlatform(latestVersion, installationId, rolloutPercentage);

            var selected = isLatestAllowed ? currentPlatform : previousPlatform;
            if (!isLatestAllowed)
            {
                // Removing the latest keeps the policy step from resolving back to a version the
                // rollout withheld. For example, with [2.0.0, 1.5.0] and 2.0.0 not allowed, only
                // 1.5.0 stays a candidate.
                installableVersions.RemoveAll(v => v == latestVersion);
            }

            // The previous platform may be absent, so a rollout refusal can leave nothing to
            // offer.
            if (selected == null)
            {
                return Unavailable();
            }

            // DowngradeOffer is true only when the policy excludes every installable version. That
            // case is reported as PolicyCappedAllVersions instead of Unavailable.
            var (resolved, downgradeOffer) = ResolveAllowedPlatform(selected, installableVersions, currentPlatform);
            // A null result maps to PolicyCappedAllVersions when the cap excluded every candidate,
            // and to Unavailable otherwise.
            return resolved == null
                ? new PlatformDefinitionRetrieval(null, downgradeOffer
                    ? PlatformDefinitionFailureReason.PolicyCappedAllVersions
                    : PlatformDefinitionFailureReason.Unavailable)
                : new PlatformDefinitionRetrieval(resolved, PlatformDefinitionFailureReason.None);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"UpdateChecker.GetLatestDefinition Exception: {ex}");
            return Unavailable();
        }
    }

    private static PlatformDefinitionRetrieval Unavailable()
    {
        return new PlatformDefinitionRetrieval(null, PlatformDefinitionFailureReason.Unavailable);
    }

    /// <summary>
    /// Returns null instead of throwing when the refresh fails.
    /// </summary>
    public async Task<string> GetArtifactDownloadUrl(string channelName, string channelsList)
    {
        try
        {
            await _channelProvider.EnsureUpToDate(channelName, channelsList).ConfigureAwait(false);
            return _channelProvider.ArtifactDownloadRoot;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"UpdateChecker.GetArtifactDownloadUrl Exception: {ex}");
            return null;
        }
    }

    public async Task<PlatformInstallerManifestJson> GetInstallerManifestJson(PlatformDefinitionSegment platformDefinitionSegment)
    {
        // URL.Combine returns the manifest value unchanged when it is already an absolute URL;
        // otherwise it is appended to the manifest root.
        var url = platformDefinitionSegment.InstallerManifest;
        var manifestUrl = URL.Combine(_channelProvider.PlatformManifestDownloadRoot, url);
        return await _onlineClient.GetSignedJsonResponse<PlatformInstallerManifestJson>(manifestUrl).ConfigureAwait(false);
    }

    public async Task<PlatformUpdaterManifestJson> GetUpdaterManifestJson(PlatformDefinitionSegment platformDefinitionSegment)
    {
        var url = platformDefinitionSegment.UpdaterManifest;
        var manifestUrl = URL.Combine(_channelProvider.PlatformManifestDownloadRoot, url);
        return await _onlineClient.GetSignedJsonResponse<PlatformUpdaterManifestJson>(manifestUrl).ConfigureAwait(false);
    }

    private (PlatformDefinitionSegment SelectedPlatform, bool DowngradeOffer) ResolveAllowedPlatform(
        PlatformDefinitionSegment selected,
        List<string> installableVersions,
        PlatformDefinitionSegment currentPlatform)
    {
        // No policy value means no cap, and the rollout-selected segment is returned as is.
        var maxAllowed = _groupPolicyService.GetMaxAllowedVersion();
        if (string.IsNullOrWhiteSpace(maxAllowed))
        {
            return (selected, false);
        }

        if (!NuGetVersion.TryParse(maxAllowed, out var maxVersion))
        {
            Trace.TraceWarning($"GPO policy MaxAllowedVersion='{maxAllowed}' is not a valid version; ignoring.");
            return (selected, false);
        }

        // Versions NuGet cannot parse are dropped silently, and the raw string is kept so the
        // original spelling is used later.
        var candidates = installableVersions
            .Select(v => (Raw: v, Parsed: NuGetVersion.TryParse(v, out var n) ? n : null))
            .Where(x => x.Parsed != null)
            .ToList();

        // This is reported as plain unavailability, not as a policy cap.
        if (candidates.Count == 0)
        {
            Trace.TraceWarning("Channel definition carries no parseable installable versions; treating as unavailable.");
            return (null, false);
        }

        // Picks the highest candidate at or under the cap. With candidates 2.0.0, 1.5.0, 1.2.0 and
        // a cap of 1.6, 1.6 parses as 1.6.0 and 1.5.0 is chosen.
        var resolvedVersion = candidates
            .Where(x => x.Parsed <= maxVersion)
            .OrderByDescending(x => x.Parsed)
            .Select(x => x.Raw)
            .FirstOrDefault();

        if (resolvedVersion == null)
        {
            Trace.TraceInformation($"GPO policy MaxAllowedVersion='{maxAllowed}' excludes all installable platform versions; no update will be offered.");
            return (null, true);
        }

        var selectedVersion = GetPlatformVersion(selected);
        // This only logs; the resolved segment below is built whenever a valid cap is set, even if
        // it matches the selected version.
        if (NuGetVersion.TryParse(selectedVersion, out var selectedNumeric) && selectedNumeric > maxVersion)
        {
            Trace.TraceWarning($"GPO policy MaxAllowedVersion='{maxAllowed}' blocks platform version '{selectedVersion}'; resolved to '{resolvedVersion}'.");
        }

        // Substitute the resolved version in the manifest URLs.
        var currentVersion = GetPlatformVersion(currentPlatform);
        // The manifest names come from the current platform, not from the selected one, by textual
        // replacement of every occurrence of the current version. For example,
        // installer-manifest.2.0.0.json with current 2.0.0 and resolved 1.5.0 becomes
        // installer-manifest.1.5.0.json.
        var resolved = new PlatformDefinitionSegment
        {
            InstallerManifest = currentPlatform.InstallerManifest.Replace(currentVersion, resolvedVersion),
            UpdaterManifest = currentPlatform.UpdaterManifest.Replace(currentVersion, resolvedVersion),
            Version = resolvedVersion
        };

        return (resolved, false);
    }

    /// <summary>
    /// Returns the version of this platform part.
    /// Uses the explicit Version element when present; otherwise falls back to
    /// extracting it from the InstallerManifest URL (e.g. installer-manifest.1.0.0.json → 1.0.0).
    /// </summary>
    public string GetPlatformVersion(PlatformDefinitionSegment platformDefinitionSegment)
    {
        if (!string.IsNullOrEmpty(platformDefinitionSegment.Version))
        {
            return platformDefinitionSegment.Version;
        }

        return GetVersionFromPart(platformDefinitionSegment.InstallerManifest);
    }

    /// <summary>
    /// Returns the text between the last "manifest" plus one separator character and the last
    /// ".json". For installer-manifest.1.0.0.json, "manifest" starts at 10, so the start is 19.
    /// ".json" is at 24, which gives Substring(19, 5) = "1.0.0".
    /// </summary>
    internal static string GetVersionFromPart(string platformPart)
    {
        var prefix = "manifest";
        var startIndex = platformPart.LastIndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        startIndex += prefix.Length + 1;
        var endIndex = platformPart.LastIndexOf(".json", StringComparison.OrdinalIgnoreCase);
        return platformPart.Substring(startIndex, endIndex - startIndex);
    }
}

/// <summary>
/// Pairs the chosen segment with why none was chosen. On every path shown, Segment is non-null
/// exactly when Reason is None.
/// </summary>
internal sealed class PlatformDefinitionRetrieval
{
    public PlatformDefinitionSegment Segment { get; }
    public PlatformDefinitionFailureReason Reason { get; }

    public PlatformDefinitionRetrieval(PlatformDefinitionSegment segment, PlatformDefinitionFailureReason reason)
    {
        Segment = segment;
        Reason = reason;
    }
}
