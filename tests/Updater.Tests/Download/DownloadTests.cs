/*
 * Drives IPackageDownloader, resolved from the download module's own registrations plus
 * DummyMessageHandlerProvider. Each test queues one order with AddDownloadOrder and awaits
 * WaitForCompletion. It then checks the returned DownloadStatus, the bytes written to the target
 * path and, for HTTP sources, how many requests the LoopbackServer counted. The cases cover a
 * plain web download, two waits on one order, a local file path as the source, and a server that
 * answers only 503.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Download;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Download.WebDownload;
using UiPath.Connected.Updater.Shared;
using Xunit;

namespace Updater.Tests.Download;

public class DownloadTests
{
    /// <summary>
    /// Each call builds a new service provider, so tests never share a downloader instance.
    /// </summary>
    private static IPackageDownloader Downloader()
    {
        var services = new UpdaterDownloadConfiguration().GetRegisteredServices();
        services.AddSingleton<IMessageHandlerProvider, DummyMessageHandlerProvider>();
        return services.BuildServiceProvider().GetRequiredService<IPackageDownloader>();
    }

    [Fact]
    public async Task WebDownloadArrivesByteForByte()
    {
        // Byte i holds i*7 wrapped to a byte (index 37 gives 259, stored as 3), so a shifted,
        // dropped or repeated region of the 300,000 bytes changes the comparison below.
        var payload = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        using var server = new LoopbackServer(c => { c.Response.ContentLength64 = payload.Length; c.Response.OutputStream.Write(payload); });
        var target = Path.Combine(TestEnvironment.NewFolder("web"), "package.zip");

        var order = Downloader().AddDownloadOrder("package", server.Prefix + "package.zip", target, true, null, new CancellationTokenSource());

        Assert.Equal(DownloadStatus.Completed, await order.WaitForCompletion());
        Assert.Equal(payload, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task TwoWaitsOnOneOrderShareOneDownload()
    {
        using var server = new LoopbackServer(c => { c.Response.ContentLength64 = 3; c.Response.OutputStream.Write(new byte[] { 1, 2, 3 }); });
        var target = Path.Combine(TestEnvironment.NewFolder("web-shared"), "package.zip");

        var order = Downloader().AddDownloadOrder("shared", server.Prefix + "package.zip", target, true, null, new CancellationTokenSource());

        Assert.Equal(new[] { DownloadStatus.Completed, DownloadStatus.Completed }, await Task.WhenAll(order.WaitForCompletion(), order.WaitForCompletion()));
        // A single request shows that both waits observed the same transfer rather than each
        // starting its own.
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task FileDownloadCopiesALocalPath()
    {
        var folder = TestEnvironment.NewFolder("file");
        var source = Path.Combine(folder, "source.bin");
        File.WriteAllBytes(source, new byte[] { 1, 2, 3, 4 });
        var target = Path.Combine(folder, "copy.bin");

        var order = Downloader().AddDownloadOrder("local", source, target, true, null, new CancellationTokenSource());

        Assert.Equal(DownloadStatus.Completed, await order.WaitForCompletion());
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task ErrorStatusFailsAfterTheRetries()
    {
        using var server = new LoopbackServer(c => c.Response.StatusCode = 503);
        var target = Path.Combine(TestEnvironment.NewFolder("web-error"), "package.zip");

        var order = Downloader().AddDownloadOrder("failing", server.Prefix + "package.zip", target, true, null, new CancellationTokenSource());

        Assert.Equal(DownloadStatus.Error, await order.WaitForCompletion());
        // Six requests for one order mean the 503 answer is retried several times before the order
        // reports Error, and the status code reaches ErrorMessage.
        Assert.Equal(6, server.Requests);
        Assert.Contains("503", order.ErrorMessage);
    }
}
