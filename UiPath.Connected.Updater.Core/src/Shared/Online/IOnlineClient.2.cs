/*
 * Declares HTTP fetches returning deserialized JSON, signed JSON, or raw text, each of which may
 * be null.
 */
using UiPath.Connected.Package.Api.JsonSigning;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Shared.Online;

public interface IOnlineClient
{
    Task<T?> GetJsonResponse<T>(string url) where T : class;
    Task<T?> GetSignedJsonResponse<T>(string url) where T : class;
    Task<string?> GetTextResponse(string url);
}
