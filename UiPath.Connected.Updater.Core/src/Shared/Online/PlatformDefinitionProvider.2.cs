/*
 * Declares fetching the latest platform definition for a channel and installation, either as a
 * nullable segment or as a detailed retrieval. It also declares manifest downloads, version
 * extraction and the artifact download URL lookup. The failure-reason enum separates an
 * unavailable definition from the case where policy caps every version.
 */
using UiPath.Connected.Common;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

internal enum PlatformDefinitionFailureReason { None, Unavailable, PolicyCappedAllVersions }

internal interface IPlatformDefinitionProvider
{
    Task<PlatformDefinitionSegment?> GetLatestDefinition(string channelName, string channelsList, string installationId);

    Task<PlatformDefinitionRetrieval> GetLatestDefinitionDetailed(string channelName, string channelsList, string installationId);

    Task<PlatformInstallerManifestJson> GetInstallerManifestJson(PlatformDefinitionSegment platformDefinitionSegment);
    Task<PlatformUpdaterManifestJson> GetUpdaterManifestJson(PlatformDefinitionSegment platformDefinitionSegment);
    string GetPlatformVersion(PlatformDefinitionSegment platformDefinitionSegment);
    Task<string?> GetArtifactDownloadUrl(string? channelName, string? channelsList);
}
