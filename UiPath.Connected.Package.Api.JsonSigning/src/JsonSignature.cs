/*
 * Holds the Base64Url JWT header and signature segments kept from signing, plus a format version
 * set by the constructor.
 */
using Newtonsoft.Json;

namespace UiPath.Connected.Package.Api.JsonSigning;

public class JsonSignature
{
    [JsonIgnore]
    public const int CurrentSignatureVersion = 1;

    public JsonSignature()
    {
        Version = CurrentSignatureVersion.ToString();
    }

    public string JwtHeader { get; set; }
    public string JwtSignature { get; set; }
    public string Version { get; }
}
