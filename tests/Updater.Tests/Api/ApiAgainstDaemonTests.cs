/*
 * Integration tests that drive the updater Api through the real built CLI, against a daemon from
 * DaemonHarness and a local Feed. Api() first writes settings that point at the CLI and then
 * returns a fresh service. Daemon-side setup such as configure and install goes through
 * DaemonHarness.SendWhenIdle, and the Api's answers are then checked against the state this
 * leaves. The last test starts no daemon and checks the results the calls fall back to.
 */
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Api.FileSystem;
using UiPath.Connected.Updater.Api.Processes;
using UiPath.Connected.Updater.Shared;
using Updater.Tests.MacOs;
using Xunit;

namespace Updater.Tests.Api;

/// <summary>The Api's calls through the real CLI process, answered by a daemon and the feed stand-in.</summary>
public class ApiAgainstDaemonTests
{
    /// <summary>
    /// The built CLI is looked up beside the test assembly.
    /// </summary>
    private static readonly string CliPath = Path.Combine(AppContext.BaseDirectory, "UiPath.Connected.MacOS.Updater.MacOsCli");

    /// <summary>The Api as a program creates it, per user, its settings pointing at the built CLI.</summary>
    private static IUpdaterService Api(bool macOs = false)
    {
        // The settings are written through a first service, which is disposed before the returned
        // service is made. Each call uses a fresh Guid as the first argument, disables telemetry
        // and sets the updater path to the CLI.
        using (var setup = UpdaterService.Create(true))
        {
            setup.WriteSettings(Guid.NewGuid().ToString(), new UpdaterApi { TelemetryDisabled = true, UpdaterAppPath = CliPath });
        }
        if (!macOs)
        {
            return UpdaterService.Create(true);
        }

        // On the macOS path a KickstartService built with isMacOs true is registered as
        // IKickstartService, and UpdateCalls expects it to answer ManagedByLaunchd.
        var files = new FileSystemAbstraction();
        var kickstart = new KickstartService(files, new ProcessStarter(), new ConfigurationService(files), isMacOs: true);
        return UpdaterService.Create(true, new UiPath.Connected.MiniDi.ServiceCollection().AddSingleton<IKickstartService>(kickstart));
    }

    [Fact]
    public async Task SettingsAndChannelCalls()
    {
        using var feed = new Feed("1.0.0");
        await using var daemon = await DaemonHarness.StartAsync();
        using var api = Api();

        // Before the daemon is configured, the channel is empty and setting one fails; after
        // configure, the same call succeeds.
        Assert.Equal("", await api.GetUpdateChannel());
        Assert.False(await api.SetUpdateChannel("Stable", feed.ChannelsUrl));
        Assert.Equal(0, (await DaemonHarness.SendWhenIdle($"configure -channel Stable -channelList {feed.ChannelsUrl}")).Code);
        Assert.True(await api.SetUpdateChannel("Stable", feed.ChannelsUrl));
        // An unknown channel, a path-like name and a malformed URL are each rejected, and the
        // channel stays Stable.
        Assert.False(await api.SetUpdateChannel("Nope", feed.ChannelsUrl));
        Assert.False(await api.SetUpdateChannel("../x", feed.ChannelsUrl));
        Assert.False(await api.SetUpdateChannel("Stable", "not a url"));
        Assert.Equal("Stable", await api.GetUpdateChannel());
        // Without a URL, the call is expected to succeed against the channels list that is already
        // configured.
        Assert.True(await api.SetUpdateChannel("Stable"));
        Assert.Equal(new[] { "Stable" }, await api.GetUpdateChannels());
        Assert.Equal(feed.ChannelsUrl, await api.GetChannelsUri());

        var details = await api.GetChannelDetails("Stable", feed.ChannelsUrl);
        Assert.Equal("1.0.0", details.PlatformVersion);
        Assert.Equal("Robot", Assert.Single(details.Products).Name);
        // An unknown channel gives null details rather than an error.
        Assert.Null(await api.GetChannelDetails("Nope", feed.ChannelsUrl));

        Assert.False(await api.IsAutoUpdateDisabled());
        Assert.True(await api.SetAutoUpdateDisabled(true));
        Assert.True(await api.IsAutoUpdateDisabled());
        Assert.True(await api.SetAutoUpdateDisabled(false));

        var state = await api.QueryInfo(UpdaterInfoFlags.All);
        Assert.Equal(("Stable", feed.ChannelsUrl, false, false), (state.CurrentChannel, state.ChannelsUri, state.AutoUpdateDisabled, state.UpdateReadyOrRunning));
        // Nothing is installed yet, so there is no max version, no platform and no product cache.
        Assert.Equal("", await api.GetMaxAllowedVersion());
        Assert.Equal(PlatformUpdateStatus.NoPlatformInstalled, (await api.GetPlatformStatus()).Status);
        Assert.Equal(ProductsCacheState.Missing, (await api.GetInstalledProducts()).CacheState);
    }

    [Fact]
    public async Task UpdateCalls()
    {
        using var feed = new Feed("1.0.0");
        await using var daemon = await DaemonHarness.StartAsync();
        using var api = Api(macOs: true);
        Assert.Equal(KickstartResult.ManagedByLaunchd, api.KickstartConnectedUserHost());
        // With nothing installed, the check reports NoPlatformInstalled even before any channel is
        // configured.
        Assert.Equal(CheckForUpdateOutcome.NoPlatformInstalled, (await api.CheckForUpdate()).Outcome);

        Assert.Equal(0, (await DaemonHarness.SendWhenIdle($"configure -channel Stable -channelList {feed.ChannelsUrl}")).Code);
        Assert.Equal(0, (await DaemonHarness.SendWhenIdle("install")).Code);
        Assert.Equal("1.0.0", (await api.GetPlatformStatus()).CurrentPlatformVersion);
        var installed = await api.GetInstalledProducts();
        Assert.Equal((ProductsCacheState.Ok, "1.0.0", "Robot"), (installed.CacheState, installed.PlatformVersion, Assert.Single(installed.Products).Name));

        // Publishing 2.0.0 after 1.0.0 must make the check offer 2.0.0 over the installed 1.0.0.
        feed.Publish("1.0.0", "2.0.0");
        var check = await api.CheckForUpdate();
        Assert.Equal((CheckForUpdateOutcome.UpdateAvailable, "2.0.0"), (check.Outcome, check.AvailableVersion));

        // While installer-cli.exit in the daemon home holds 14, the triggered update is expected
        // to stop at UpdateReadyNotTriggered, so an update is left ready instead of installed.
        File.WriteAllText(Path.Combine(daemon.Home, "installer-cli.exit"), "14");
        Assert.Equal(TriggerUpdateOutcome.Accepted, await api.TriggerUpdate());
        await DaemonHarness.WaitForStatus("UpdateReadyNotTriggered");
        Assert.True(await api.ProbeUpdateAvailableOrRunning());
        Assert.True(await api.IsUpdateAvailableOrRunning());

        // Once the file is removed, StartUpdate installs 2.0.0, after which nothing is pending and
        // the check reports UpToDate.
        File.Delete(Path.Combine(daemon.Home, "installer-cli.exit"));
        Assert.True(await api.StartUpdate());
        Assert.Equal("2.0.0", (await api.GetPlatformStatus()).CurrentPlatformVersion);
        Assert.False(await api.ProbeUpdateAvailableOrRunning());
        Assert.Equal(CheckForUpdateOutcome.UpToDate, (await api.CheckForUpdate()).Outcome);
    }

    [Fact]
    public async Task StoppedDaemonGivesTheApisNoAnswerResults()
    {
        // A fresh home with no daemon, so each call must fall back to its no-answer value instead
        // of throwing.
        TestEnvironment.NewHome();
        using var api = Api();

        Assert.Equal("", await api.GetUpdateChannel());
        Assert.Equal(CheckForUpdateOutcome.Error, (await api.CheckForUpdate()).Outcome);
        Assert.Equal(PlatformUpdateStatus.Unknown, (await api.GetPlatformStatus()).Status);
    }
}
