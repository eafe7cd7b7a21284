using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests;

/// <summary>Points HOME, TMPDIR and the data folders of the whole test run at one scratch folder.</summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("UIPATH_CP_LOG_ROOT", Path.Combine(Root, "logs"));
        // The feed stand-in runs on 127.0.0.1 with no revocation lists.
        Environment.SetEnvironmentVariable("UIPATH_CP_CERT_REVOCATION_OFFLINE", "1");
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
        Environment.SetEnvironmentVariable("APPLICATIONINSIGHTS_STATSBEAT_DISABLED", "true");
    }

    /// <summary>A fresh HOME (with its data folder) for a test that keeps state per user.</summary>
    public static string NewHome()
    {
        var home = NewFolder("home");
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }

    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(path);
        return path;
    }
}
