/*
 * Runs the macOS CLI end to end against a per-user daemon and tests the start-up rules the daemon
 * host applies. The first test sends a scripted list of commands in order, each with -perUser
 * -wait, and checks the exit code and output. Later lines read the channel and auto-update flag
 * that earlier lines set, so the list's order matters. The other tests cover help and a failed
 * connection with no daemon, then call ShouldPauseOnStart and TakeSyncUpgradePending directly.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.MacOS.Updater.MacOsCli;
using UiPath.Connected.MacOS.Updater.MacOsHost;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using Xunit;

namespace Updater.Tests.MacOs;

public class CliDaemonTests
{
    [Fact]
    public async Task EveryLocalCommandIsAnsweredByTheDaemon()
    {
        await using var daemon = await DaemonHarness.StartAsync();
        // set_channel with not-a-url exits 1 with "malformed" and leaves Beta in place;
        // is_auto_update_disabled exits 0 before the flag is set and 70 after, so its answer is
        // the exit code.
        var cases = new (string Line, int Code, string Output)[]
        {
            ("configure -channel Stable -channelList http://127.0.0.1:9/channels.json", 0, "ChannelName Stable"),
            ("get_channel", 0, "Stable"),
            ("get_channels_uri", 0, "http://127.0.0.1:9/channels.json"),
            ("set_channel -channel Beta -channelsUrl http://127.0.0.1:9/beta.json", 0, "Beta"),
            ("set_channel -channel Beta -channelsUrl not-a-url", 1, "malformed"),
            ("get_channel", 0, "Beta"),
            ("is_auto_update_disabled", 0, ""),
            ("set_auto_update_disabled -value true", 0, "true"),
            ("is_auto_update_disabled", 70, ""),
            ("set_auto_update_disabled -value false", 0, "false"),
            ("get_platform_status", 0, "\"status\":\"NoPlatformInstalled\""),
            ("get_installed_products", 0, "\"productsCacheState\":\"missing\""),
            ("query_info -flags 5", 0, "\"currentChannel\":{\"ok\":true,\"value\":\"Beta\"}"),
            ("get_max_allowed_version", 0, ""),
            ("first_install_pending", 0, ""),
            ("is_busy", 0, ""),
            ("update_ready_or_running", 0, ""),
            ("check", 0, ""),
            ("skipDelay", 0, ""),
            ("start", 0, ""),
        };
        foreach (var (line, code, output) in cases)
        {
            var result = await DaemonHarness.Cli([.. line.Split(' '), "-perUser", "-wait"]);
            Assert.True(code == result.Code, $"{line}: {result}");
            // Assert.Contains with an empty expected string always passes, so those commands are
            // checked by exit code alone.
            Assert.Contains(output, result.Out);
        }

        // stop is sent without -wait; the engine's WaitForLoopFinished is then awaited so the loop
        // has ended before the harness is disposed.
        Assert.Equal(0, (await DaemonHarness.Cli("stop", "-perUser")).Code);
        await daemon.Provider.GetRequiredService<IEngine>().WaitForLoopFinished.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task HelpIsLocalAndANoDaemonCommandFails()
    {
        TestEnvironment.NewHome();
        var help = await DaemonHarness.Cli("help");
        Assert.Equal(0, help.Code);
        var noDaemon = await DaemonHarness.Cli("get_channel", "-perUser", "-wait");
        Assert.Equal(1, noDaemon.Code);
        // With no daemon, a command needing one exits 1 and reports the failed connection on
        // standard error, while help exits 0 because it is answered locally.
        Assert.Contains("Could not connect to the per-user updater daemon", noDaemon.Error);
    }

    [Fact]
    public void StartPostureRules()
    {
        TestEnvironment.NewHome();
        using var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true);
        var engine = provider.GetRequiredService<IEngine>();
        var configuration = provider.GetRequiredService<IConfigurationProvider>();
        // After LoadState(true) with no configuration the daemon should start paused; once a
        // channel and feed URL are set it should not.
        engine.LoadState(true);
        Assert.True(MacOsDaemonHost.ShouldPauseOnStart(engine, configuration));
        configuration.SetConfiguration(new Configuration("Stable", null, "http://127.0.0.1:9/channels.json"));
        Assert.False(MacOsDaemonHost.ShouldPauseOnStart(engine, configuration));

        var stateFile = provider.GetRequiredService<IApplicationConstants>().StateFilePath;
        // TakeSyncUpgradePending consumes the marker file beside the state file: false when
        // absent, true once after it is created, then false again.
        Assert.False(MacOsDaemonHost.TakeSyncUpgradePending(stateFile));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(stateFile)!, MacOsDaemonHost.SyncUpgradePendingMarker), "");
        Assert.True(MacOsDaemonHost.TakeSyncUpgradePending(stateFile));
        Assert.False(MacOsDaemonHost.TakeSyncUpgradePending(stateFile));
    }
}
