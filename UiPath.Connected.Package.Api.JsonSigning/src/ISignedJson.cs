/*
 * Describes an object that carries an optional embedded signature and controls whether it is
 * serialized.
 */
namespace UiPath.Connected.Package.Api.JsonSigning;

public interface ISignedJson
{
    JsonSignature DigitalSignature { get; set; }
    bool IsSigned { get; }
    bool ShouldSerializeDigitalSignature();
}
