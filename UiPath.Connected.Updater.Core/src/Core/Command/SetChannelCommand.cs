using System;
using System.Diagnostics;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Changes the updater channel name (and optionally the channels list URL) in the persisted
/// configuration. The new channel name is validated against the effective channels list and
/// written through a single read-modify-write commit.
/// </summary>
internal class SetChannelCommand : BaseCommand<SetChannelRequest>
{
    /// <summary>
    /// The request defaults to null, so Request is expected to be set before ExecuteInternal runs.
    /// </summary>
    public SetChannelCommand(SetChannelRequest request = null) : base(request) { }

    public override bool IsExclusive => true;

    public override bool AllowedInChangeSession => true;

    private string ChannelName => Request.ChannelName;
    private string ChannelsUrl => Request.ChannelsUrl;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        // A blank or whitespace-only name is rejected before Group Policy or the configuration is
        // consulted.
        if (string.IsNullOrWhiteSpace(ChannelName))
        {
            return new CommandResult("Missing -channel argument", (int)ExitCodes.ProcessFailure);
        }

        // Group Policy: a configured channel cannot be changed locally, otherwise the policy
        // could be bypassed simply by invoking this command.
        string? policyChannel = serviceProvider.GetService<IGroupPolicyService>()
            .GetChannel();
        // A whitespace-only policy value counts as no policy, so the local change goes ahead.
        if (policyChannel is not null && !string.IsNullOrWhiteSpace(policyChannel))
        {
            Trace.WriteLine($"Channel change rejected: Group Policy enforces channel '{policyChannel}'");
            return new CommandResult(
                $"Channel is locked to '{policyChannel}' by Group Policy and cannot be changed.",
                (int)ExitCodes.ProcessFailure);
        }

        // A non-null URL must be a well-formed channels list URL.
        if (ChannelsUrl is not null && !ChannelFeedRules.IsWellFormedChannelsUrl(ChannelsUrl))
        {
            Trace.TraceWarning("Channel change rejected: the channels list URL is malformed");
            return new CommandResult("The channels list URL is malformed.", (int)ExitCodes.ProcessFailure);
        }

        IConfigurationProvider configurationProvider = serviceProvider.GetService<IConfigurationProvider>();

        // The merge below reads the current configuration, so the command is refused until one
        // exists.
        if (!configurationProvider.IsConfigured())
        {
            return new CommandResult("Updater is not configured. Run the Configure command first.",
                (int)ExitCodes.ProcessFailure);
        }

        // Declined outcomes and the URL snapshot are set INSIDE the merge function so they
        // reflect the configuration the write actually committed against.
        CommandResult declined = null;
        string urlBefore = null;

        Configuration committed;
        try
        {
            committed = await ConfigurationCommit.TryCommitAsync(configurationProvider, async (current) =>
            {
                urlBefore = current.ChannelsDownloadURL;

                // Validate the new channel name against the EFFECTIVE URL (new URL if provided,
                // otherwise the current one).
                string testUrl = ChannelsUrl ?? current.ChannelsDownloadURL;
                // With no new URL and none stored, there is nothing to validate the name against,
                // so nothing is written.
                if (string.IsNullOrWhiteSpace(testUrl))
                {
                    declined = new CommandResult("Cannot validate channel name: no channels list URL is configured.",
                        (int)ExitCodes.ProcessFailure);
                    return null;
                }

                // declined is assigned on every path, so if the merge function runs again, an
                // earlier run's outcome is replaced rather than left over.
                declined = await ConfigureCommand
                    .ValidateChannelAsync(serviceProvider, ChannelName, testUrl)
                    .ConfigureAwait(false);
                if (declined is not null)
                {
                    return null;
                }

                // Without a new URL, testUrl equals the stored URL, so ChannelsDownloadURL is
                // rewritten unchanged and only ChannelName differs.
                return current with
                {
                    ChannelName = ChannelName,
                    ChannelsDownloadURL = testUrl
                };
            }).ConfigureAwait(false);
        }
        catch (ConfigurationPersistenceException persistenceEx)
        {
            Trace.TraceError($"Channel not persisted: {persistenceEx.Message}");
            return new CommandResult($"Channel not persisted: {persistenceEx.Message}",
                (int)ExitCodes.ProcessFailure);
        }

        // Checked before committed, so a rejected name is reported as such and not as a
        // concurrent-change failure.
        if (declined is not null)
        {
            return declined;
        }

        if (committed is null)
        {
            // No committed write: report it instead of echoing a channel that never persisted.
            return new CommandResult(
                "Channel not committed: the configuration kept changing concurrently. Retry the command.",
                (int)ExitCodes.ProcessFailure);
        }

        // Tags are set only when a URL was supplied; urlBefore comes from the run that committed.
        if (ChannelsUrl is not null)
        {
            // The raw channels list URLs are redacted; the telemetry still records that the URL changed.
            System.Diagnostics.Activity.Current?.SetTag("ChannelsUrlBefore", ChannelsUrlRedaction.Redact(urlBefore));
            System.Diagnostics.Activity.Current?.SetTag("ChannelsUrlAfter", ChannelsUrlRedaction.Redact(ChannelsUrl));
        }

        // On success the message is the channel name itself.
        return new CommandResult(ChannelName, (int)ExitCodes.Success);
    }
}
