namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// The default source: no proxy settings of the updater's own, so requests take the system proxy. The Windows
/// service registers its persisted settings instead.
/// </summary>
internal sealed class ProxySettingsSource : IProxySettingsSource
{
    public bool IsNullOrEmpty => true;
    public string? ProxyAddress => null;
    public string? ScriptAddress => null;
    public string? BypassList => null;
    public bool BypassLocalAddresses => false;
    public string? UserName => null;
    public string? Password => null;
    public string? Domain => null;
}
