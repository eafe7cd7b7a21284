/*
 * Answers a channel-details query with three fetches, each depending on the one before: the
 * channels list at the given URL, the channel's platform definition under the list's definition
 * root, and the installer manifest named by the current platform under the list's manifest root. A
 * missing piece at any step returns a failed payload with a short reason. Any exception is traced
 * and also becomes a failed payload, so callers get a payload rather than a throw.
 */
using System.Diagnostics;
using System.Linq;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Online;

/// <summary>
/// Builds the <c>describe_channel</c> payload from the freshly-fetched channel and its
/// platform definition + installer manifest -- the "version-aware" view of a channel.
/// Purely additive: it mutates nothing and writes nothing.
/// </summary>
internal sealed class ChannelDescriber
{
    private readonly IOnlineClient _client;

    public ChannelDescriber(IOnlineClient client)
    {
        _client = client;
    }

    public async Task<ChannelDetailsPayload> DescribeAsync(string channelName, string channelsUrl)
    {
        try
        {
            ChannelJson? channelsJson = await _client
                .GetJsonResponse<ChannelJson>(channelsUrl)
                .ConfigureAwait(false);
            // Names are matched exactly and case-sensitively; if names repeat, the first entry in
            // the list wins.
            Channel? channel = channelsJson?.Channels?.FirstOrDefault(c => c.Name == channelName);
            if (channelsJson == null || channel == null)
            {
                return Fail($"Channel '{channelName}' is not in the channels list");
            }

            // The definition is read as raw text so the factory below can pick its format; a null
            // or whitespace body fails before parsing.
            string definitionJson = await _client
                .GetTextResponse(URL.Combine(channelsJson.PlatformDefinitionDownloadRoot, channel.PlatformDefinitionUrl))
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(definitionJson))
            {
                return Fail("Empty platform definition");
            }

            (PlatformDefinitionSegment? currentPlatform, List<PlatformHistoryEntry>? platforms) =
                PlatformDefinitionFactory.FromJson(definitionJson) switch
                {
                    PlatformDefinitionV2Json v2 => (v2.CurrentPlatform, v2.Platforms),
                    PlatformDefinitionJson v1 => (v1.CurrentPlatform, platforms: null),
                    _ => (currentPlatform: null, platforms: null)
                };
            // Only the V2 shape carries platform history, so a V1 definition later yields a null
            // DateAdded; any other parsed type counts as having no current platform.
            if (currentPlatform == null || string.IsNullOrWhiteSpace(currentPlatform.InstallerManifest))
            {
                return Fail("No current platform");
            }

            // An explicit Version wins; otherwise the provider derives one from the installer
            // manifest path, so a definition without a version still reports one.
            string version = !string.IsNullOrEmpty(currentPlatform.Version)
                ? currentPlatform.Version
                : PlatformDefinitionProvider.GetVersionFromPart(currentPlatform.InstallerManifest);

            // This uses the client's signed-JSON call, unlike the plain calls used for the list
            // and the definition.
            ChannelManifestJson? manifest = await _client
                .GetSignedJsonResponse<ChannelManifestJson>(
                    URL.Combine(channelsJson.PlatformManifestDownloadRoot, currentPlatform.InstallerManifest))
                .ConfigureAwait(false);
            if (manifest == null)
            {
                return Fail("Installer manifest unavailable");
            }

            // DateAdded comes from the history entry whose version exactly equals the resolved
            // one, and is null when none matches. Null products and products with blank names are
            // dropped, and a null product list becomes an empty one.
            return new ChannelDetailsPayload
            {
                Ok = true,
                PlatformVersion = version,
                DateAdded = platforms?
                    .FirstOrDefault(h => h?.Version == version)?.DateAdded,
                Products = manifest.Products?
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                    .Select(p => new ChannelProductEntry { Name = p.Name, Version = p.Version })
                    .ToList() ?? new List<ChannelProductEntry>(),
            };
        }
        catch (Exception ex)
        {
            // Only the message, not the stack, is traced and returned as the error.
            Trace.TraceWarning($"describe_channel '{channelName}' failed: {ex.Message}");
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Failed payloads set only Ok and Error; every other field keeps its default.
    /// </summary>
    private static ChannelDetailsPayload Fail(string error)
        => new ChannelDetailsPayload { Ok = false, Error = error };
}

/// <summary>Minimal view of the signed installer manifest's <c>Products</c>.</summary>
[System.Runtime.Serialization.DataContract]
internal sealed class ChannelManifestJson : IHasJson
{
    [System.Runtime.Serialization.DataMember]
    public List<ChannelManifestProduct> Products { get; set; } = new List<ChannelManifestProduct>();

    [System.Runtime.Serialization.IgnoreDataMember]
    public string OriginalJson { get; set; } = string.Empty;
}

[System.Runtime.Serialization.DataContract]
internal sealed class ChannelManifestProduct
{
    [System.Runtime.Serialization.DataMember]
    public string Name { get; set; } = string.Empty;

    [System.Runtime.Serialization.DataMember]
    public string Version { get; set; } = string.Empty;
}
