using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using UiPath.Connected.Package.Api.JsonSigning;
using UiPath.Connected.Updater.Download.WebDownload;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// Reads the feed's documents: plain text, JSON, and signed JSON whose signature is checked before it is used.
/// An http(s) address is fetched with a GET; a file: URI or a local path is read from disk.
/// </summary>
internal sealed class OnlineClient : IOnlineClient
{
    private readonly IJsonSigner _jsonSigner;
    private readonly IMessageHandlerProvider _messageHandlerProvider;
    private readonly IProxySettingsSource _proxySettings;

    public OnlineClient(IJsonSigner jsonSigner, IMessageHandlerProvider messageHandlerProvider, IProxySettingsSource proxySettings)
    {
        _jsonSigner = jsonSigner;
        _messageHandlerProvider = messageHandlerProvider;
        _proxySettings = proxySettings;
    }

    public async Task<string> GetTextResponse(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
        {
            return await File.ReadAllTextAsync(uri?.LocalPath ?? url).ConfigureAwait(false);
        }

        // A handler from the host wins; otherwise the configured (or system) proxy applies.
        // The host's handler outlives this request; only a handler made here is disposed with the client.
        var hostHandler = _messageHandlerProvider.GetJsonRequestHandler();
        using var client = new HttpClient(hostHandler ?? new HttpClientHandler { Proxy = ProxyBuilder.Build(_proxySettings) }, disposeHandler: hostHandler is null);
        using var response = await client.GetAsync(uri).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    public async Task<T> GetJsonResponse<T>(string url) where T : class
    {
        return Deserialize<T>(await GetTextResponse(url).ConfigureAwait(false));
    }

    /// <summary>
    /// Throws <see cref="SignatureValidationException"/> when the document is unsigned or its signature does not hold.
    /// </summary>
    public async Task<T> GetSignedJsonResponse<T>(string url) where T : class
    {
        var json = await GetTextResponse(url).ConfigureAwait(false);
        bool valid;
        try
        {
            valid = _jsonSigner.ValidateSignature(json);
        }
        catch (Exception e)
        {
            throw new SignatureValidationException($"The signature of {url} could not be read", e);
        }

        if (!valid)
        {
            throw new SignatureValidationException($"The signature of {url} is not valid");
        }

        Trace.WriteLine($"Signature validated for {url}");
        return Deserialize<T>(json);
    }

    private static T Deserialize<T>(string json) where T : class
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var result = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        if (result is IHasJson hasJson)
        {
            hasJson.OriginalJson = json;
        }
        return result;
    }
}

public class SignatureValidationException : Exception
{
    public SignatureValidationException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
