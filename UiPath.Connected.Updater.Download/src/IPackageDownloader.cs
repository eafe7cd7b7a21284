using System.Threading;

namespace UiPath.Connected.Updater.Download
{
    /// <summary>
    ///  Defines the download task orchestrator
    /// </summary>
    public interface IPackageDownloader
    {
        /// <summary>
        /// Adds a new order for downloading a package
        /// </summary>
        /// <param name="productKey">Identifies a package and download manager that takes care of it</param>
        /// <param name="downloadURL">URL where to download the package from</param>
        /// <param name="downloadFilePath">Local path where to store the file once downloaded</param>
        /// <param name="interactive">If true, the download job may ask user confirmation when file has to be transfered over mobile network</param>
        IDownloadOrder AddDownloadOrder(string productKey, string downloadURL, string downloadFilePath, bool interactive, System.IProgress<float> progress, CancellationTokenSource cancelation);

        /// <summary>
        /// Returns the order placed earlier under this product key. The product key is the only
        /// lookup, so it should identify a single pending order.
        /// </summary>
        IDownloadOrder GetDownloadOrder(string productyKey);
    }
}
