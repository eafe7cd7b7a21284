namespace UiPath.Connected.MacOS.Updater.Shared
{
    public sealed partial class DittoArchive
    {
        /// <summary>
        /// Runs ditto, chown or find with the archive timeout; a failure or a non-zero exit throws.
        /// </summary>
        private static string Run(string file, string[] args) => ProcessRunner.Run(file, args, Timeout);
    }
}
