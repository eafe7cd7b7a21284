/*
 * Runs the Windows client and user host entry points in process by invoking their non-public
 * static Main through reflection. The first test plays the server side itself over a pipe and
 * records each command the client forwards. The second starts the real user host and talks to it
 * through DaemonHarness until a stop command makes Main return.
 */
using System.Diagnostics;
using System.Reflection;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Updater.Communication;
using Updater.Tests.MacOs;
using Xunit;

namespace Updater.Tests.Windows;

public class WindowsHostsTests
{
    /// <summary>
    /// Main must be a non-public static method taking the args array and returning Task&lt;int&gt;;
    /// otherwise the lookup or cast throws.
    /// </summary>
    private static Task<int> RunMain(Type program, params string[] args)
        => (Task<int>)program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [Fact]
    public async Task AppSendsTheParsedLineWithItsCallerIdAndStopsAfterAnUninstall()
    {
        TestEnvironment.NewHome();
        var received = new List<string>();
        using var mutex = new Mutex(true, CommandMutexNames.LOCAL_SERVER_SINGLE_INSTANCE);
        var server = new Server();
        server.MessageReceived += (_, e) =>
        {
            lock (received) received.Add(e.Message.Command);
            // Each command gets a success result reply carrying the request's Id, so the client
            // can pair it with its call.
            e.Response = Message.FromCommand(new CommandResult("done", 0).ToString(), "", e.Message.Id);
            return Task.CompletedTask;
        };
        await server.Start(new PipeNameManager().ZeusZeusUserMode, perUser: true, acceptConcurrentConnections: true);
        try
        {
            var app = typeof(UiPath.Connected.Updater.App.Command.ICommandDispatcher).Assembly.GetType("UiPath.Connected.Updater.App.Program")!;
            Assert.Equal(0, await RunMain(app, "get_channel", "-perUser", "-wait"));
            Assert.Equal(0, await RunMain(app, "uninstall", "-perUser"));
            // An unknown verb returns 1 and is never sent to the server.
            Assert.Equal(1, await RunMain(app, "frobnicate"));
            // Waits up to 40 times 100 ms, about four seconds, for the three messages to reach the
            // handler.
            for (var i = 0; i < 40 && received.Count < 3; i++) await Task.Delay(100);

            var session = Process.GetCurrentProcess().SessionId;
            lock (received)
            {
                // The client appends -callerId with its session id to each forwarded line, and
                // after uninstall it also sends a plain stop.
                Assert.Equal(new[] { $"get_channel -perUser -wait -callerId {session}", $"uninstall -perUser -callerId {session}", "stop" }, received);
            }
        }
        finally
        {
            await server.Stop();
        }
    }

    [Fact]
    public async Task UserHostServesUntilStop()
    {
        TestEnvironment.NewHome();
        var userHost = typeof(UiPath.Connected.Updater.UserHost.Program);
        var run = RunMain(userHost);

        // Main runs in the background and may not be listening yet, so get_channel is retried up
        // to 40 more times until it returns 0.
        var channel = await DaemonHarness.Send("get_channel");
        for (var i = 0; i < 40 && channel.Code != 0; i++) channel = await DaemonHarness.Send("get_channel");
        Assert.Equal(0, channel.Code);
        Assert.Equal(0, (await DaemonHarness.Send("configure -channel Stable -channelList http://127.0.0.1:9/channels.json")).Code);
        Assert.Equal("Stable", (await DaemonHarness.Send("get_channel")).Out);
        // With the channel list set to that local URL, platform status is expected to report ok
        // false.
        Assert.Contains("\"ok\":false", (await DaemonHarness.Send("get_platform_status")).Out);
        // A stop sent through the client CLI must make the host's Main return 0 within 30 seconds.
        Assert.Equal(0, (await DaemonHarness.Cli("stop", "-perUser")).Code);
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
