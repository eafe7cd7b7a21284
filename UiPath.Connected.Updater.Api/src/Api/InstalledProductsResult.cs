using System.Collections.Generic;

namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// Result of reading and structurally validating the installed-products
    /// cache file. This query is a best-effort, display-only surface and
    /// must not fail merely because version information is not available
    /// on this machine.
    /// </summary>
    public sealed class InstalledProductsResult
    {
        /// <summary>
        /// Platform version carried by the cache file.
        /// </summary>
        public string PlatformVersion { get; init; }

        /// <summary>
        /// Whether the restored products were read from a catalog-loaded
        /// cache or an intentional empty catalog-unavailable cache, or
        /// there was no usable cache at all.
        /// </summary>
        public ProductsCacheState CacheState { get; init; }

        /// <summary>
        /// Defaults to an empty array, so a result built without products enumerates as empty
        /// rather than null. PlatformVersion has no default and may be null.
        /// </summary>
        public IReadOnlyList<InstalledProduct> Products { get; init; } = System.Array.Empty<InstalledProduct>();
    }
}
