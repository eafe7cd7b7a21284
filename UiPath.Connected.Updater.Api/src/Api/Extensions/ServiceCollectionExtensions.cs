using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace UiPath.Connected.Updater.Api.Extensions;

internal static class ServiceCollectionExtensions
{
    /// <summary>
    /// Merges the specified service collection with other.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="other">The other.</param>
    internal static void MergeCollection(this ServiceCollection services, IServiceCollection other)
    {
        // A null source list is treated as empty, leaving the target unchanged.
        if (other == null)
        {
            return;
        }

        // Every descriptor is appended as is, so duplicates are kept and the last registration of
        // a service type wins on single resolution.
        foreach (var service in other)
        {
            services.Add(service);
        }
    }
}
