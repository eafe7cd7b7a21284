/*
 * Registers the real file system, the patcher finder, the compression service, the folder patcher
 * and one shared PatchingOptions instance as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Patching.Compression;
using UiPath.Connected.Package.Api.Patching.Patchers;

namespace UiPath.Connected.Package.Api.Patching.IoC
{
    public static class PatchingServiceCollectionExtensions
    {
        public static void AddPatcher(this ServiceCollection services, int maxDegreeOfParallelism = -1)
        {
            services.AddSingleton<IFileSystem, FileSystem>();
            services.AddSingleton<IPatcherFinder, PatcherFinder>();
            services.AddSingleton<ICompressionService, PackageCompressionService>();
            services.AddSingleton<IFolderPatcher, FolderPatcher>();
            // Only the parallelism limit can be set here; the other options are fixed. The default
            // -1 leaves Parallel.ForEach unbounded.
            services.AddSingleton(new PatchingOptions(maxDegreeOfParallelism, true, 32768, 0.3));
        }
    }
}
