namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// One installed-product version entry loaded from the cache file.
    /// </summary>
    public sealed class InstalledProduct
    {
        /// <summary>
        /// Init-only; Name and Version stay null unless set at construction.
        /// </summary>
        public string Name { get; init; }

        public string Version { get; init; }
    }
}
