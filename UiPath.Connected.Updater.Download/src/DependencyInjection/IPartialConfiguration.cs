using Microsoft.Extensions.DependencyInjection;

namespace UiPath.Connected.Updater.Download.DependencyInjection
{
    /// <summary>
    /// Partial configuration for the services that are not injected in the code
    /// </summary>
    public interface IPartialConfiguration
    {
        /// <summary>
        /// Returns the services that have been registered so far through this configuration object
        /// </summary>
        IServiceCollection GetRegisteredServices();
    }
}
