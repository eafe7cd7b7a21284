/*
 * Whole-request timeout that WebDownloadJob sets on its HttpClient.
 */
namespace UiPath.Connected.Updater.Download;

internal class DownloadConstants
{
    public const int DefaultTimeoutInSeconds = 1800; // 30 minutes
}
