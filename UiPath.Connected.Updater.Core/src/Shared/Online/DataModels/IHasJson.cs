namespace UiPath.Connected.Updater.Shared.Online.DataModels;

/// <summary>
/// Base interface for Json model in UiPath.Connected.Updater SDK
/// </summary>
public interface IHasJson
{
    // Holds on the json representation of the received internet response.
    string OriginalJson { get; set; }
}
