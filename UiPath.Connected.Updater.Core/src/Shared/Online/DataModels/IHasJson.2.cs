/*
 * Gives a data model a settable OriginalJson string.
 */
namespace UiPath.Connected.Updater.Shared.Online.DataModels;

public interface IHasJson
{
    string OriginalJson { get; set; }
}
