/*
 * Runs the network-facing CLI commands end to end against a Feed and a daemon from DaemonHarness.
 * Each test creates its own Feed, disposed by using, and a daemon configured for the Stable
 * channel at the feed's ChannelsUrl. Commands go through SendWhenIdle so a running loop pass
 * cannot turn them into busy answers. Results come from exit codes, command output,
 * get_platform_status polling and the harness's installer log. Feed.Publish changes the offered
 * versions between commands.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Core.Platform;
using Xunit;
using static Updater.Tests.MacOs.DaemonHarness;

namespace Updater.Tests.MacOs;

/// <summary>The network jobs, with the feed stand-in and a daemon started by the test.</summary>
public class FeedTests
{
    /// <summary>
    /// Starts a daemon and configures it against the feed, failing the test unless configure exits
    /// 0.
    /// </summary>
    private static async Task<DaemonHarness> Configured(Feed feed)
    {
        var daemon = await StartAsync();
        Assert.Equal(0, (await SendWhenIdle($"configure -channel Stable -channelList {feed.ChannelsUrl}")).Code);
        return daemon;
    }

    [Fact]
    public async Task ChannelsAreListedDescribedAndNamesChecked()
    {
        using var feed = new Feed("1.0.0");
        await using var daemon = await StartAsync();

        // An unknown channel exits 1 and names the channel in the output, after which configure
        // with Stable succeeds.
        var unknown = await SendWhenIdle($"configure -channel Nope -channelList {feed.ChannelsUrl}");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Channel 'Nope' was not found", unknown.Out);
        Assert.Equal(0, (await SendWhenIdle($"configure -channel Stable -channelList {feed.ChannelsUrl}")).Code);
        // get_channels is sent twice, once to read the code and once to read the output.
        Assert.Equal((0, "Stable"), ((await SendWhenIdle("get_channels")).Code, (await SendWhenIdle("get_channels")).Out));
        var described = await SendWhenIdle($"describe_channel -channel Stable -channelsUrl {feed.ChannelsUrl}");
        // describe_channel's JSON must match exactly, key order included.
        Assert.Equal("{\"ok\":true,\"platformVersion\":\"1.0.0\",\"products\":[{\"name\":\"Robot\",\"version\":\"1.0.0\"}]}", described.Out);
    }

    [Fact]
    public async Task InstallThenCheckThenTriggeredUpdate()
    {
        using var feed = new Feed("1.0.0");
        await using var daemon = await Configured(feed);

        // install runs the installer, whose log must begin with an install line; with only 1.0.0
        // published, check_for_update exits 71.
        Assert.Equal(0, (await SendWhenIdle("install")).Code);
        Assert.StartsWith("install --platformInstallFolder", daemon.InstallerLog);
        Assert.Equal(71, (await SendWhenIdle("check_for_update")).Code);

        feed.Publish("1.0.0", "2.0.0");
        // Once 2.0.0 is published, the check exits 0 and prints it. The test then polls
        // get_platform_status until 2.0.0 is current and expects an upgrade line added to the
        // installer log.
        Assert.Equal((0, "2.0.0"), ((await SendWhenIdle("check_for_update")).Code, (await SendWhenIdle("check_for_update")).Out));
        Assert.Equal(0, (await SendWhenIdle("trigger_update")).Code);
        Assert.Contains("\"currentPlatformVersion\":\"2.0.0\"", await WaitForStatus("2.0.0\",\"ok\""));
        Assert.Contains("\nupgrade --platformInstallFolder", daemon.InstallerLog);
        Assert.Equal("{\"platformVersion\":\"2.0.0\",\"products\":[{\"name\":\"Robot\",\"version\":\"2.0.0\"}],\"productsCacheState\":\"ok\",\"schemaVersion\":1}", (await SendWhenIdle("get_installed_products")).Out);
        // Truncated JSON in the 2.0.0 installer manifest makes get_installed_products report the
        // cache as unreadable.
        File.WriteAllText(daemon.Provider.GetRequiredService<IPlatformRepository>().GetInstallerManifestPath("2.0.0"), "{\"Products\": [");
        Assert.Contains("\"productsCacheState\":\"unreadable\"", (await SendWhenIdle("get_installed_products")).Out);
    }

    [Fact]
    public async Task StagedUpdateWaitsForStartUpdate()
    {
        using var feed = new Feed("1.0.0");
        await using var daemon = await Configured(feed);
        Assert.Equal(0, (await SendWhenIdle("install")).Code);
        // Right after install, start_update exits 1.
        Assert.Equal(1, (await SendWhenIdle("start_update")).Code);

        // With installer-cli.exit holding 14 in the home, the triggered update ends in
        // UpdateReadyNotTriggered; after the file is removed, start_update completes the move to
        // 2.0.0.
        File.WriteAllText(Path.Combine(daemon.Home, "installer-cli.exit"), "14");
        feed.Publish("1.0.0", "2.0.0");
        Assert.Equal(0, (await SendWhenIdle("trigger_update")).Code);
        Assert.Contains("UpdateReadyNotTriggered", await WaitForStatus("UpdateReadyNotTriggered"));

        File.Delete(Path.Combine(daemon.Home, "installer-cli.exit"));
        Assert.Equal(0, (await SendWhenIdle("start_update")).Code);
        Assert.Contains("\"currentPlatformVersion\":\"2.0.0\"", await WaitForStatus("2.0.0\",\"ok\""));
    }

    [Fact]
    public async Task TimedPassUpdatesWithoutACommand()
    {
        using var feed = new Feed("1.0.0");
        // The polling interval variable is set to 500 before the daemon is built and cleared in
        // finally so later tests do not inherit it; install -startPolling then lets a timed pass
        // reach 2.0.0 with no update command.
        Environment.SetEnvironmentVariable("UIPATH_CP_POLLING_MILISECONDS", "500");
        try
        {
            await using var daemon = await Configured(feed);
            Assert.Equal(0, (await SendWhenIdle("install -startPolling")).Code);
            feed.Publish("1.0.0", "2.0.0");
            Assert.Contains("\"currentPlatformVersion\":\"2.0.0\"", await WaitForStatus("2.0.0\",\"ok\""));
            Assert.Contains("--currentManifest", daemon.InstallerLog);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UIPATH_CP_POLLING_MILISECONDS", null);
        }
    }

    [Fact]
    public async Task ChangeAndUninstallRunTheInstaller()
    {
        using var feed = new Feed("1.0.0");
        await using var daemon = await Configured(feed);
        Assert.Equal(0, (await SendWhenIdle("install")).Code);

        // change and uninstall each add their own line to the installer log after the first
        // install.
        Assert.Equal(0, (await SendWhenIdle("change")).Code);
        Assert.Contains("\ninstall --platformInstallFolder", daemon.InstallerLog);
        Assert.Equal(0, (await SendWhenIdle("uninstall")).Code);
        Assert.Contains("\nuninstall --platformInstallFolder", daemon.InstallerLog);
    }

    [Fact]
    public async Task StoppedFeedAlteredManifestAndAlteredZipAreRefused()
    {
        using var feed = new Feed("1.0.0");
        // Text appended to the 1.0.0 installer zip makes install exit non-zero, and the installer
        // log stays empty.
        var zip = feed.File("artifacts/UiPath.Connected.Installer.1.0.0.zip");
        File.AppendAllText(zip, "altered");
        await using (var daemon = await Configured(feed))
        {
            Assert.NotEqual(0, (await SendWhenIdle("install")).Code);
            Assert.Equal("", daemon.InstallerLog);
        }

        // After Publish("1.0.0"), a new daemon installs successfully.
        feed.Publish("1.0.0");
        await using (var daemon = await Configured(feed))
        {
            Assert.Equal(0, (await SendWhenIdle("install")).Code);
            feed.Publish("1.0.0", "2.0.0");
            var manifest = feed.File("manifests/updater-manifest.2.0.0.json");
            // Once one field of the published 2.0.0 manifest is edited, check_for_update exits 69;
            // after the feed is disposed, the same command exits 64.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"Date\": \"20260101\"", "\"Date\": \"20260102\""));
            Assert.Equal(69, (await SendWhenIdle("check_for_update")).Code);

            feed.Dispose();
            Assert.Equal(64, (await SendWhenIdle("check_for_update")).Code);
        }
    }
}
