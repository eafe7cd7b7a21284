using Newtonsoft.Json;

namespace UiPath.Connected.Package.Api.JsonSigning
{
    /// <summary>
    /// Detached signature stored under the "DigitalSignature" node: the JWT header and signature
    /// segments only, since the payload is rebuilt from the document itself when verifying.
    /// </summary>
    public class JsonSignature
    {
        /// <summary>
        /// The current version of the signature schema.
        /// Increment this value when the structure of <see cref="JsonSignature"/> changes.
        /// </summary>
        [JsonIgnore]
        public const int CurrentSignatureVersion = 1;

        /// <summary>
        /// Version is get-only, so it always equals CurrentSignatureVersion regardless of what a
        /// deserialized document held.
        /// </summary>
        public JsonSignature()
        {
            Version = CurrentSignatureVersion.ToString();
        }

        /// <summary>
        /// The header of the signature
        /// </summary>
        public string JwtHeader { get; set; }
        /// <summary>
        /// The computed signature for the content
        /// </summary>
        public string JwtSignature { get; set; }
        
        /// <summary>
        /// The version of the signature
        /// </summary>
        public string Version { get; }
    }
}
