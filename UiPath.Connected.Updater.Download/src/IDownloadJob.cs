/*
 * Adds the lifecycle calls PackageDownloader uses: Start after creation, and Stop when replacing a
 * job.
 */
namespace UiPath.Connected.Updater.Download;

public interface IDownloadJob : IDownloadOrder
{
    DownloadMode DownloadMode { get; }

    void Start(System.Threading.CancellationTokenSource cancellation);

    void Stop();

    void Complete();
}
