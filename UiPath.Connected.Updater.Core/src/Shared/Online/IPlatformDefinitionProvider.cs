using System.Threading.Tasks;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// Picks the platform definition from the channel catalog.
/// </summary>
internal interface IPlatformDefinitionProvider
{
    /// <summary>
    /// installationId feeds staged rollout, so different machines may get different definitions
    /// from the same channel.
    /// </summary>
    Task<PlatformDefinitionSegment> GetLatestDefinition(string channelName, string channelsList, string installationId);

    /// <summary>
    /// Same picking as <see cref="GetLatestDefinition(string, string, string)"/> but returns the
    /// definition as a <see cref="PlatformDefinitionRetrieval"/> result.
    /// </summary>
    Task<PlatformDefinitionRetrieval> GetLatestDefinitionDetailed(string channelName, string channelsList, string installationId);

    Task<PlatformInstallerManifestJson> GetInstallerManifestJson(PlatformDefinitionSegment platformDefinitionSegment);

    Task<PlatformUpdaterManifestJson> GetUpdaterManifestJson(PlatformDefinitionSegment platformDefinitionSegment);

    string GetPlatformVersion(PlatformDefinitionSegment platformDefinitionSegment);

    /// <summary>
    /// Null when the channel has no artifact root.
    /// </summary>
    Task<string?> GetArtifactDownloadUrl(string channelName, string channelsList);
}
