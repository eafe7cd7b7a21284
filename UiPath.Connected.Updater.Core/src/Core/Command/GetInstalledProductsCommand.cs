using System;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Online;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    /// <summary>
    /// Answers with the products of the installed platform's installer manifest, which the engine
    /// keeps in its platform storage folder: "missing" when no platform is installed or its
    /// manifest is gone, "unreadable" when the manifest does not parse. The exit code is always 0.
    /// </summary>
    internal class GetInstalledProductsCommand(GetInstalledProductsRequest? request = null) : BaseCommand<GetInstalledProductsRequest>(request)
    {
        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var platformRepository = serviceProvider.GetService<IPlatformRepository>();
            var fileSystem = serviceProvider.GetService<IFileSystem>();
            var version = platformRepository.GetCurrentPlatformVersion();
            var installed = !string.IsNullOrEmpty(version);
            var payload = new InstalledProductsPayload { PlatformVersion = installed ? version : null, ProductsCacheState = "missing" };

            var manifestPath = installed ? platformRepository.GetInstallerManifestPath(version) : null;
            if (manifestPath != null && fileSystem.File.Exists(manifestPath))
            {
                var manifest = ReadManifest(fileSystem, manifestPath);
                payload.ProductsCacheState = "unreadable";
                if (manifest != null)
                {
                    payload.ProductsCacheState = "ok";
                    payload.Products = manifest.Products?
                        .Where(p => p != null)
                        .Select(p => new InstalledProductEntry { Name = p.Name, Version = p.Version })
                        .ToList() ?? new();
                }
            }

            return Task.FromResult(new CommandResult(CommandJson.Serialize(payload), 0));
        }

        /// <summary>
        /// Null when the file does not parse as a manifest (the literal null included).
        /// </summary>
        private static ChannelManifestJson? ReadManifest(IFileSystem fileSystem, string manifestPath)
        {
            try
            {
                using var stream = fileSystem.File.OpenRead(manifestPath);
                return new DataContractJsonSerializer(typeof(ChannelManifestJson)).ReadObject(stream) as ChannelManifestJson;
            }
            catch (SerializationException ex)
            {
                System.Diagnostics.Trace.TraceWarning($"get_installed_products: {manifestPath} does not parse: {ex.Message}");
                return null;
            }
        }
    }
}
