/*
 * Builds an IWebProxy from the same settings the BITS builder reads. A PAC script address gives a
 * PacWebProxy. No proxy address, or one that is not an absolute URI, gives the system proxy.
 * Otherwise a WebProxy is built with bypass rules. Explicit credentials are attached only when a
 * user name is set. The system proxy otherwise falls back to the current user's default
 * credentials.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace UiPath.Connected.Updater.Shared.Online;

public static class ProxyBuilder
{
    public static IWebProxy Build(IProxySettingsSource proxySettings)
    {
        // Does the user want us to use a PAC file?
        if (!string.IsNullOrEmpty(proxySettings.ScriptAddress))
        {
            // Without a user name, the PAC proxy keeps whatever credentials PacWebProxy itself
            // sets.
            var proxy = new PacWebProxy(proxySettings.ScriptAddress, new WinHttpHelper());
            if (!string.IsNullOrEmpty(proxySettings.UserName))
            {
                proxy.Credentials = new NetworkCredential(proxySettings.UserName, proxySettings.Password, proxySettings.Domain);
            }
            return proxy;
        }

        if (string.IsNullOrEmpty(proxySettings.ProxyAddress))
        {
            return BuildFromCredentials(proxySettings.UserName, proxySettings.Password, proxySettings.Domain);
        }

       
        // Relative or malformed addresses are logged and replaced by the system proxy, not
        // rejected.
        if (!Uri.TryCreate(proxySettings.ProxyAddress, UriKind.Absolute, out var proxyUri))
        {
            Trace.TraceWarning($"ProxyBuilder: Invalid proxy address '{proxySettings.ProxyAddress}'. Using default proxy.");
            return BuildFromCredentials(proxySettings.UserName, proxySettings.Password, proxySettings.Domain);
        }

        // Fallback to user-specified proxy
        var configuredProxy = new WebProxy();
        if (!string.IsNullOrEmpty(proxySettings.ProxyAddress))
        {
            configuredProxy.Address = new Uri(proxySettings.ProxyAddress);
        }

        configuredProxy.BypassProxyOnLocal = proxySettings.BypassLocalAddresses;
        if (!string.IsNullOrEmpty(proxySettings.BypassList))
        {
            // Unlike the BITS list, entries are split only on semicolons and commas, so spaces
            // stay inside entries. WebProxy treats each entry as a regular expression.
            configuredProxy.BypassList = proxySettings.BypassList.Split([';', ','], StringSplitOptions.RemoveEmptyEntries);
        }
        if (!string.IsNullOrEmpty(proxySettings.UserName))
        {
            configuredProxy.Credentials = new NetworkCredential(proxySettings.UserName, proxySettings.Password, proxySettings.Domain);
        }

        return configuredProxy;
    }

    public static IWebProxy BuildFromCredentials(string userName, string password, string domain)
    {
        var systemProxy = WebRequest.GetSystemWebProxy();
        if (!string.IsNullOrEmpty(userName))
        {
            systemProxy.Credentials = new NetworkCredential(userName, password, domain);
        }
        else
        {
            // DefaultCredentials carries the current user's identity to the system proxy when no
            // user name is configured.
            systemProxy.Credentials = CredentialCache.DefaultCredentials;
        }
        return systemProxy;
    }

}
