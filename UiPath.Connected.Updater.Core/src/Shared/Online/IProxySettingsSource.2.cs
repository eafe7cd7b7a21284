/*
 * Exposes proxy settings: address, script address, bypass rules and credentials. IsNullOrEmpty
 * lets callers check the source as a whole.
 */
namespace UiPath.Connected.Updater.Shared.Online;

public interface IProxySettingsSource
{
    bool IsNullOrEmpty { get; }
    string ProxyAddress { get; }
    string ScriptAddress { get; }
    string BypassList { get; }
    bool BypassLocalAddresses { get; }
    string UserName { get; }
    string Password { get; }
    string Domain { get; }
}
