// Starts the feed server stand-in: FeedServer --dir <folder> [--port <n>] [--versions 1.0.0,2.0.0]
namespace FeedServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

        using var server = new FeedServer(Option("--dir", "feed"), int.Parse(Option("--port", "8080")),
            Option("--versions", "1.0.0").Split(','));
        Console.WriteLine($"feed server: {server.ChannelsUrl} (files in {server.FeedFolder}, codesign stand-in in {server.BinFolder})");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        return 0;
    }
}
