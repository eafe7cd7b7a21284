namespace Updater.Tests.MacOs;

/// <summary>A feed stand-in in its own folder and port, with its codesign stand-in first on PATH.</summary>
internal sealed class Feed : IDisposable
{
    private readonly string _dir = TestEnvironment.NewFolder("feed");
    private readonly int _port = TestEnvironment.FreePort();
    private global::FeedServer.FeedServer _server;

    public Feed(params string[] versions)
    {
        _server = new global::FeedServer.FeedServer(_dir, _port, versions);
        var path = Environment.GetEnvironmentVariable("PATH")!;
        if (!path.StartsWith(_server.BinFolder)) Environment.SetEnvironmentVariable("PATH", _server.BinFolder + ":" + path);
    }

    public string ChannelsUrl => _server.ChannelsUrl;
    public string File(string path) => Path.Combine(_server.FeedFolder, path);

    /// <summary>Restarts the feed on the same folder and port with other versions.</summary>
    public void Publish(params string[] versions)
    {
        _server.Dispose();
        _server = new global::FeedServer.FeedServer(_dir, _port, versions);
    }

    public void Dispose() => _server.Dispose();
}

