/*
 * Reads the service's saved proxy settings from a JSON file with DataContractJsonSerializer and,
 * when any are set, installs them as HttpClient's process-wide default proxy. Callers run Load,
 * then Apply. The same object also serves as an IProxySettingsSource for ProxyBuilder.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UiPath.Connected.Updater.Shared.Online;

namespace UiPath.Proxy
{
    /// <summary>
    /// The proxy settings persisted for the machine-wide service, in <c>proxy.json</c> beside its other settings
    /// (<c>&lt;common application data&gt;/UiPathConnected/Updater</c>). No file means no settings.
    /// </summary>
    [DataContract]
    public sealed class ServiceProxySettings : IProxySettingsSource
    {
        internal static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UiPathConnected", "Updater", "proxy.json");

        [DataMember] public string? ProxyAddress { get; set; }
        [DataMember] public string? ScriptAddress { get; set; }
        [DataMember] public string? BypassList { get; set; }
        [DataMember] public bool BypassLocalAddresses { get; set; }
        [DataMember] public string? UserName { get; set; }
        [DataMember] public string? Password { get; set; }
        [DataMember] public string? Domain { get; set; }

        /// <summary>
        /// BypassLocalAddresses is not counted, so a file that sets only that flag counts as empty
        /// and Apply leaves the system proxy in place.
        /// </summary>
        public bool IsNullOrEmpty => string.IsNullOrEmpty(ProxyAddress) && string.IsNullOrEmpty(ScriptAddress)
            && string.IsNullOrEmpty(BypassList) && string.IsNullOrEmpty(UserName) && string.IsNullOrEmpty(Password)
            && string.IsNullOrEmpty(Domain);

        public static ServiceProxySettings Load()
        {
            if (!File.Exists(FilePath))
            {
                return new ServiceProxySettings();
            }

            using var stream = File.OpenRead(FilePath);
            // Members absent from the JSON keep null or false. Malformed JSON throws here and is
            // not caught in this method.
            return (ServiceProxySettings)new DataContractJsonSerializer(typeof(ServiceProxySettings)).ReadObject(stream)!;
        }

        /// <summary>
        /// Makes these settings the process's default proxy; with none saved the system proxy stays.
        /// </summary>
        public void Apply()
        {
            if (IsNullOrEmpty)
            {
                return;
            }

            // This applies only to handlers that set no proxy of their own.
            HttpClient.DefaultProxy = ProxyBuilder.Build(this);
            Trace.TraceInformation("Applied the persisted service proxy settings.");
        }
    }
}
