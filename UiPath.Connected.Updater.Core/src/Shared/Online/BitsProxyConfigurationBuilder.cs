/*
 * Turns proxy settings into a BITS proxy configuration for one destination URL. Build tries the
 * cases in a fixed order. Missing or empty settings give Preconfig. A PAC script address is
 * evaluated for the destination. An explicit proxy address gives Override with host:port and a
 * bypass list. Anything else gives Preconfig with the credentials copied on. A PAC script that
 * returns false or throws is logged and falls back to AutoDetect. The public overload evaluates
 * PAC through a WinHttp-backed PacWebProxy, and the internal overload takes any resolver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UiPath.Connected.Updater.Download.Background;

namespace UiPath.Connected.Updater.Shared.Online;

internal static class BitsProxyConfigurationBuilder
{
    private const string LocalBypassToken = "<local>";

    /// <summary>
    /// Returning false means the script could not be evaluated, which maps to AutoDetect. Returning
    /// true with a null proxy maps to NoProxy.
    /// </summary>
    internal delegate bool PacResolver(string scriptAddress, Uri destination, out Uri proxy);

    public static BitsProxyConfiguration Build(IProxySettingsSource settings, string destinationUrl)
    {
        return Build(settings, destinationUrl, ResolveWithWinHttp);
    }

    internal static BitsProxyConfiguration Build(IProxySettingsSource settings, string destinationUrl, PacResolver resolvePac)
    {
        // This early return copies no credentials, unlike every later path.
        if (settings == null || settings.IsNullOrEmpty)
        {
            return BitsProxyConfiguration.Preconfig;
        }

        // A script address wins over a proxy address when both are set.
        if (!string.IsNullOrEmpty(settings.ScriptAddress))
        {
            return BuildFromPac(settings, destinationUrl, resolvePac);
        }

        if (!string.IsNullOrEmpty(settings.ProxyAddress))
        {
            return new BitsProxyConfiguration
            {
                Usage = BitsProxyUsage.Override,
                ProxyList = ToHostPort(settings.ProxyAddress),
                ProxyBypassList = ToBitsBypassList(settings),
                UserName = settings.UserName,
                Password = settings.Password,
                Domain = settings.Domain
            };
        }

        return WithCredentials(settings, BitsProxyConfiguration.Preconfig);
    }

    private static BitsProxyConfiguration BuildFromPac(IProxySettingsSource settings, string destinationUrl, PacResolver resolvePac)
    {
        try
        {
            // A malformed destinationUrl makes the Uri constructor throw, and the catch below
            // turns that into AutoDetect.
            if (!resolvePac(settings.ScriptAddress, new Uri(destinationUrl), out var proxy))
            {
                Trace.TraceWarning($"{nameof(BitsProxyConfigurationBuilder)}: PAC script '{settings.ScriptAddress}' could not be evaluated for '{destinationUrl}'. Falling back to BITS autodetect.");
                return WithCredentials(settings, new BitsProxyConfiguration { Usage = BitsProxyUsage.AutoDetect });
            }

            if (proxy == null)
            {
                return WithCredentials(settings, new BitsProxyConfiguration { Usage = BitsProxyUsage.NoProxy });
            }

            return WithCredentials(settings, new BitsProxyConfiguration
            {
                Usage = BitsProxyUsage.Override,
                ProxyList = proxy.Authority,
                ProxyBypassList = ToBitsBypassList(settings)
            });
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"{nameof(BitsProxyConfigurationBuilder)}: failed to resolve PAC script '{settings.ScriptAddress}' for '{destinationUrl}'. Falling back to BITS autodetect. {ex}");
            return WithCredentials(settings, new BitsProxyConfiguration { Usage = BitsProxyUsage.AutoDetect });
        }
    }

    private static bool ResolveWithWinHttp(string scriptAddress, Uri destination, out Uri proxy)
    {
        using (var pacProxy = new PacWebProxy(scriptAddress, new WinHttpHelper()))
        {
            return pacProxy.TryGetProxy(destination, out proxy);
        }
    }

    internal static string ToBitsBypassList(IProxySettingsSource settings)
    {
        // Splits on semicolons, commas, spaces and tabs and joins with single spaces. For example,
        // "hostA;hostB,\thostC" with BypassLocalAddresses set becomes "hostA hostB hostC <local>".
        var entries = new List<string>((settings.BypassList ?? string.Empty).Split(new[] { ';', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        if (settings.BypassLocalAddresses)
        {
            // The case-insensitive check keeps "<local>" from being added twice when the user
            // already listed it.
            if (!entries.Exists(e => string.Equals(e, LocalBypassToken, StringComparison.OrdinalIgnoreCase)))
            {
                entries.Add(LocalBypassToken);
            }
        }

        if (entries.Count != 0)
        {
            return string.Join(" ", entries);
        }
        // Null rather than an empty string is returned when there is nothing to bypass.
        return null;
    }

    /// <summary>
    /// Mutates and returns the same instance it was given.
    /// </summary>
    private static BitsProxyConfiguration WithCredentials(IProxySettingsSource settings, BitsProxyConfiguration config)
    {
        config.UserName = settings.UserName;
        config.Password = settings.Password;
        config.Domain = settings.Domain;
        return config;
    }

    private static string ToHostPort(string proxyAddress)
    {
        if (!Uri.TryCreate(proxyAddress, UriKind.Absolute, out var proxyUri) || string.IsNullOrEmpty(proxyUri.Authority))
        {
            return proxyAddress;
        }
        return proxyUri.Authority;
    }
}
