/*
 * Declares URL retrieval as deserialized JSON, signed JSON or plain text; the JSON result types
 * must be classes.
 */
namespace UiPath.Connected.Updater.Shared.Online;

public interface IOnlineClient
{
    Task<T> GetJsonResponse<T>(string url) where T : class;
    Task<T> GetSignedJsonResponse<T>(string url) where T : class;
    Task<string> GetTextResponse(string url);
}
