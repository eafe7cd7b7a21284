namespace UiPath.Connected.Updater.Download.Background;

/// <summary>
/// How a BITS job reaches its server; the values are BITS's BG_JOB_PROXY_USAGE.
/// </summary>
public enum BitsProxyUsage
{
    Preconfig,
    NoProxy,
    Override,
    AutoDetect
}

/// <summary>
/// Proxy settings for one BITS job: ProxyList is "host:port" entries, ProxyBypassList is space-separated.
/// </summary>
public class BitsProxyConfiguration
{
    public BitsProxyUsage Usage { get; set; }
    public string ProxyList { get; set; }
    public string ProxyBypassList { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }

    /// <summary>
    /// A new instance on every read: callers fill in credentials on what they receive.
    /// </summary>
    public static BitsProxyConfiguration Preconfig => new() { Usage = BitsProxyUsage.Preconfig };
}

public interface IBitsProxyConfigurationProvider
{
    BitsProxyConfiguration GetFor(string destinationUrl);
}
