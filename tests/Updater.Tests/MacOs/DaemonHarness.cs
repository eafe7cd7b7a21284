/*
 * Builds and tears down a per-user updater daemon for the macOS tests and runs the CLI in-process.
 * StartAsync composes the provider, starts the command listener's server and applies the start
 * posture. Tests then reach the daemon only through Cli, Send and the polling helpers.
 * DisposeAsync stops the engine, then the listener, waits for the server task and only then
 * disposes the provider.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.MacOS.Updater.MacOsCli;
using UiPath.Connected.MacOS.Updater.MacOsHost;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Engine;

namespace Updater.Tests.MacOs;

/// <summary>A per-user daemon composed as the host does it, in a fresh HOME, its own version 1.0.0; and the CLI.</summary>
internal sealed class DaemonHarness : IAsyncDisposable
{
    public ServiceProvider Provider { get; }
    public string Home { get; }
    private readonly Task _server;

    private DaemonHarness(string home)
    {
        Home = home;
        // updater.version is written into the home before composition, and the extra registration
        // hands the same home to MacOsCoreHostConstants.
        File.WriteAllText(Path.Combine(home, "updater.version"), "1.0.0");
        Provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true,
            extraRegistrations: s => s.AddSingleton<ICoreHostConstants>(new MacOsCoreHostConstants(true, home)));
        // StartServer returns the listening task; it is kept so DisposeAsync can await its end
        // after StopServer.
        _server = Provider.GetRequiredService<ICommandListener>().StartServer(perUser: true);
    }

    public static async Task<DaemonHarness> StartAsync()
    {
        var daemon = new DaemonHarness(TestEnvironment.NewHome());
        await MacOsDaemonHost.ApplyStartPosture(daemon.Provider, perUser: true);
        return daemon;
    }

    /// <summary>
    /// Returns the installer log from the home, or "" when none was written, so tests can tell
    /// whether the installer ran.
    /// </summary>
    public string InstallerLog => File.Exists(Path.Combine(Home, "installer-cli.log")) ? File.ReadAllText(Path.Combine(Home, "installer-cli.log")) : "";

    public async ValueTask DisposeAsync()
    {
        Provider.GetRequiredService<IEngine>().Stop();
        await Provider.GetRequiredService<ICommandListener>().StopServer();
        // The server task gets 10 seconds to finish; WaitAsync throws TimeoutException if it does
        // not.
        await _server.WaitAsync(TimeSpan.FromSeconds(10));
        await Provider.DisposeAsync();
    }

    public static async Task<(int Code, string Out, string Error)> Cli(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Captured writers with errorIsTerminal false let tests read both streams; Out is trimmed
        // but Error is returned as written.
        var code = await UiPath.Connected.MacOS.Updater.MacOsCli.Program.Run(args, new CliConsole(output, error, errorIsTerminal: false));
        return (code, output.ToString().Trim(), error.ToString());
    }

    /// <summary>Sends a command as a user would: per user, waiting for the answer.</summary>
    public static Task<(int Code, string Out, string Error)> Send(string line) => Cli([.. line.Split(' '), "-perUser", "-wait"]);

    /// <summary>Sends a command again while the engine answers busy (32): a loop pass may be running.</summary>
    public static async Task<(int Code, string Out, string Error)> SendWhenIdle(string line)
    {
        var result = await Send(line);
        // Retries every 250 ms, at most 120 times (about 30 seconds), while the exit code is 32,
        // and returns any other code at once.
        for (var i = 0; i < 120 && result.Code == 32; i++)
        {
            await Task.Delay(250);
            result = await Send(line);
        }
        return result;
    }

    /// <summary>Asks get_platform_status until its answer holds the text.</summary>
    public static async Task<string> WaitForStatus(string text)
    {
        var status = "";
        // The first query comes after a delay because status starts empty; the last answer is
        // returned even if it never matched, leaving callers to assert on it.
        for (var i = 0; i < 120 && !status.Contains(text); i++)
        {
            await Task.Delay(250);
            status = (await Send("get_platform_status")).Out;
        }
        return status;
    }
}
