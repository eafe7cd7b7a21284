using UiPath.Connected.Updater.Download.Background;
using UiPath.Connected.Updater.Shared.Online;

namespace UiPath.Connected.Updater.Core.Online;

/// <summary>
/// Supplies the BITS proxy configuration for a destination URL from the runtime proxy settings.
/// </summary>
public sealed class RuntimeBitsProxyConfigurationProvider : IBitsProxyConfigurationProvider
{
    private readonly IProxySettingsSource _proxySettings;

    public RuntimeBitsProxyConfigurationProvider(IProxySettingsSource proxySettings)
    {
        _proxySettings = proxySettings;
    }

    /// <summary>
    /// Nothing is cached here. Each call builds from what the settings source reports at that
    /// moment.
    /// </summary>
    public BitsProxyConfiguration GetFor(string destinationUrl)
    {
        return BitsProxyConfigurationBuilder.Build(_proxySettings, destinationUrl);
    }
}
