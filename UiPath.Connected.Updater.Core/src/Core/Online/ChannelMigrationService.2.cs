using System.Diagnostics;

using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Online;

/// <summary>
/// Polls for a channel migration and, when the live channel declares one, re-points the
/// Robot at its target channel by committing a single immutable <see cref="Configuration"/>
/// record.
///
/// The live channel is read without holding a lock. The configuration is swapped only if it
/// still holds the value that seeded that read (<see cref="IConfigurationProvider.TrySetConfiguration"/>).
/// A lost race is re-committed on the next poll.
///
/// The resolver must terminate on every input: targets may be stale or misconfigured, so it
/// requires that (a) the migration target is present in the target channel list, and (b) it
/// does not resolve to the current channel.
/// </summary>
internal sealed class ChannelMigrationService : IChannelMigrationService
{
    private readonly IChannelsListCache _channelsListCache;
    private readonly IConfigurationProvider _configurationProvider;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly ITelemetry _telemetry;

    public ChannelMigrationService(
        IChannelsListCache channelsListCache,
        IConfigurationProvider configurationProvider,
        IGroupPolicyService groupPolicyService,
        ITelemetry telemetry)
    {
        _channelsListCache = channelsListCache;
        _configurationProvider = configurationProvider;
        _groupPolicyService = groupPolicyService;
        _telemetry = telemetry;
    }

    /// <summary>
    /// Swallows every failure so a poll never throws; a failed check changes no configuration and
    /// the next poll runs the whole resolution again.
    /// </summary>
    public async Task MigrateAsync()
    {
        try
        {
            await MigrateCoreAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed check is only logged; the next poll re-resolves it.
            Trace.TraceWarning($"Channel migration check failed: {ex}");
        }
    }

    private async Task MigrateCoreAsync()
    {
        // Group Policy outranks configuration writes; an IT pin wins over a migration.
        if (!string.IsNullOrWhiteSpace(_groupPolicyService.GetChannel()))
        {
            Trace.WriteLine("Channel is pinned by Group Policy; skipping migration.");
            return;
        }

        // One snapshot seeds every later read and the final compare-and-swap, so name and url
        // always come from the same configuration record.
        var config = _configurationProvider.GetConfiguration();
        var name = config.ChannelName;
        var url = config.ChannelsDownloadURL;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // (1) the channel we are looking for might have been retired, so the fetch may fail
        var channelJson = await FetchAsync(url).ConfigureAwait(false);
        // Only the first entry whose name matches exactly (ordinal, case-sensitive) is consulted;
        // a missing or null channel list means no migration.
        var channel = channelJson.Channels?.FirstOrDefault(c => c.Name == name);
        if (channel?.MigrateTo == null)
        {
            return;
        }

        // An empty target name or url keeps the current one, e.g. MigrateTo { Channel = "B" } with
        // no url moves name A to B on the same list.
        var nextName = string.IsNullOrWhiteSpace(channel.MigrateTo.Channel) ? name : channel.MigrateTo.Channel;
        var nextUrl = string.IsNullOrWhiteSpace(channel.MigrateTo.ChannelsUrl) ? url : channel.MigrateTo.ChannelsUrl;

        // (b) a misconfigured MigrateTo that resolves to where we already are ends the hop here.
        // Doing nothing would re-read the same list forever, invisibly; we at least say so.
        if (nextName == name && nextUrl == url)
        {
            Trace.TraceWarning($"Channel '{name}' declares a MigrateTo that resolves to itself; ignoring it.");
            return;
        }

        // (a) a missing target channel is a definition error on the publishing side:
        // refuse it rather than switch the Robot onto a dead end. When both channels share a
        // url the list already fetched is reused.
        var nextJson = nextUrl == url ? channelJson : await FetchAsync(nextUrl).ConfigureAwait(false);
        // A null channel list in the target counts as the target being absent.
        if (nextJson.Channels?.Any(c => c.Name == nextName) != true)
        {
            Trace.TraceWarning($"Channel migration target '{nextName}' is not present in '{nextUrl}'; staying on '{name}'.");
            return;
        }

        // (2), the commit. A single immutable write of the channel name and its url together.
        var next = config with { ChannelName = nextName, ChannelsDownloadURL = nextUrl };
        if (!_configurationProvider.TrySetConfiguration(config, next))
        {
            // The configuration moved while the target was being resolved; committing would put a
            // mix of the two back. The target is re-read next poll.
            Trace.TraceWarning($"Channel migration to '{nextName}' ({nextUrl}) not committed: the configuration changed while it was being resolved. The next poll re-resolves it.");
            return;
        }
        Trace.WriteLine($"Channel migration: '{name}' ({url}) -> '{nextName}' ({nextUrl})");

        // The activity is started only after a successful commit, so a telemetry record always
        // means the switch happened.
        using var activity = _telemetry.StartActivity("Updater.ChannelMigration");
        activity?.SetTag("FromChannel", name);
        activity?.SetTag("ToChannel", nextName);
        activity?.SetTag("FromChannelsUrl", ChannelsUrlRedaction.Redact(url));
        activity?.SetTag("ToChannelsUrl", ChannelsUrlRedaction.Redact(nextUrl));
    }

    /// <summary>
    /// A null list from the cache is turned into an exception, which MigrateAsync reports as a
    /// failed check.
    /// </summary>
    private async Task<ChannelJson> FetchAsync(string url) =>
        await _channelsListCache.GetAsync(url).ConfigureAwait(false)
        ?? throw new InvalidOperationException($"Invalid channels.json at '{url}'");
}
