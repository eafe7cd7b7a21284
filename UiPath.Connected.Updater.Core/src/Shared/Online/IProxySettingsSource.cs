namespace UiPath.Connected.Updater.Shared.Online;

public interface IProxySettingsSource
{
    // True when none of the settings below are set.
    bool IsNullOrEmpty { get; }
    string? ProxyAddress { get; }
    string? ScriptAddress { get; }
    // List of bypass addresses, which can be empty.
    string? BypassList { get; }
    // Whether to bypass local addresses.
    bool BypassLocalAddresses { get; }

    string? UserName { get; }
    string? Password { get; }
    string? Domain { get; }
}
