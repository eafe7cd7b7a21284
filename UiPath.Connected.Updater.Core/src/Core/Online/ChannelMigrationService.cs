/*
 * MigrateAsync runs a chain of early exits, and each leaves configuration untouched: a Group
 * Policy channel pins the install, a blank channel name or URL leaves nothing to migrate, and so
 * do a missing MigrateTo, a target that resolves to the current channel, or a target absent from
 * its channels list. Blank MigrateTo fields inherit the current name or URL, so a migration can
 * change just one of them. Lists come from the shared cache; a null list throws, and the wrapper
 * turns that into a traced warning. Telemetry is emitted only after the commit succeeds.
 */
using System.Diagnostics;
using System.Linq;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;
using ConfigurationProvider = UiPath.Connected.Updater.Core.StateManagement.IConfigurationProvider;

namespace UiPath.Connected.Updater.Core.Online;

/// <summary>
/// Silently moves the runtime install off a retiring channel (a <c>MigrateTo</c> entry on the
/// channel in <c>channels.json</c>). It reads the configured channel's entry, verifies that the
/// target channel exists, and commits the new configuration only if the configuration loaded at
/// the start is still current -- otherwise it skips this attempt and the next poll re-resolves it.
/// One hop per attempt, so chains converge within a few cycles; re-running is idempotent.
/// </summary>
internal sealed class ChannelMigrationService : IChannelMigrationService
{
    private readonly IChannelsListCache _channelsListCache;
    private readonly ConfigurationProvider _configurationProvider;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly ITelemetry _telemetry;

    public ChannelMigrationService(
        IChannelsListCache channelsListCache,
        ConfigurationProvider configurationProvider,
        IGroupPolicyService groupPolicyService,
        ITelemetry telemetry)
    {
        _channelsListCache = channelsListCache;
        _configurationProvider = configurationProvider;
        _groupPolicyService = groupPolicyService;
        _telemetry = telemetry;
    }

    public async Task MigrateAsync()
    {
        try
        {
            await MigrateCoreAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A throwing migration must never abort the update cycle.
            Trace.TraceWarning($"Channel migration check failed: {ex}");
        }
    }

    private async Task MigrateCoreAsync()
    {
        if (!string.IsNullOrWhiteSpace(_groupPolicyService.GetChannel()))
        {
            Trace.WriteLine("Channel is pinned by Group Policy; skipping migration.");
            return;
        }

        Configuration config = _configurationProvider.GetConfiguration();
        string name = config.ChannelName;
        string url = config.ChannelsDownloadURL;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // A missing list throws here; MigrateAsync catches the exception, so this attempt ends
        // with nothing changed.
        ChannelJson currentChannelsJson = await FetchAsync(url).ConfigureAwait(false);
        Channel? currentChannel = currentChannelsJson.Channels?.FirstOrDefault(c => c.Name == name);
        if (currentChannel?.MigrateTo == null)
        {
            return;
        }

        // Example: current 'A' at URL U with MigrateTo { Channel = 'B', ChannelsUrl blank }
        // resolves to 'B' at U, so the list already fetched is reused below.
        string nextName = string.IsNullOrWhiteSpace(currentChannel.MigrateTo.Channel)
            ? name
            : currentChannel.MigrateTo.Channel;
        string nextUrl = string.IsNullOrWhiteSpace(currentChannel.MigrateTo.ChannelsUrl)
            ? url
            : currentChannel.MigrateTo.ChannelsUrl;

        // If both fields are blank, or both equal the current values, committing would write an
        // identical configuration, so the entry is skipped with a warning.
        if (nextName == name && nextUrl == url)
        {
            Trace.TraceWarning(
                $"Channel '{name}' declares a MigrateTo that resolves to itself; ignoring it.");
            return;
        }

        // A second fetch happens only when the URL changes. The target lookup is exact, like the
        // lookup of the current channel.
        ChannelJson targetChannelsJson =
            nextUrl == url ? currentChannelsJson : await FetchAsync(nextUrl).ConfigureAwait(false);
        if (targetChannelsJson.Channels?.Any(c => c.Name == nextName) != true)
        {
            Trace.TraceWarning(
                $"Channel migration target '{nextName}' is not present in '{nextUrl}'; staying on '{name}'.");
            return;
        }

        // The with-expression keeps every other setting of the loaded configuration; the untouched
        // loaded copy is passed alongside as the expected value.
        var committed = config with { ChannelName = nextName, ChannelsDownloadURL = nextUrl };
        if (!_configurationProvider.TrySetConfiguration(config, committed))
        {
            Trace.TraceWarning(
                $"Channel migration to '{nextName}' ({nextUrl}) not committed: the configuration changed while it was being resolved. The next poll re-resolves it.");
            return;
        }

        Trace.WriteLine($"Channel migration: '{name}' ({url}) -> '{nextName}' ({nextUrl})");

        using Activity? activity = _telemetry.StartActivity("Updater.ChannelMigration");
        activity?.SetTag("FromChannel", name);
        activity?.SetTag("ToChannel", nextName);
        // Both URLs are redacted before tagging, but channel names are tagged as they are.
        activity?.SetTag("FromChannelsUrl", ChannelsUrlRedaction.Redact(url));
        activity?.SetTag("ToChannelsUrl", ChannelsUrlRedaction.Redact(nextUrl));
    }

    private async Task<ChannelJson> FetchAsync(string url)
    {
        // The current list and any target list both pass through here, so a null from either ends
        // the attempt with an exception.
        return await _channelsListCache.GetAsync(url).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Invalid channels.json at '{url}'");
    }
}
