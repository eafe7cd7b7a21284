/*
 * Declares saving and loading string dictionaries to files; Load returns a StateLoadResult instead
 * of the bare dictionary.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

internal interface IKeyValueSerializer
{
    bool SaveState(IDictionary<string, string> state, string filename);
    IDictionary<string, string> LoadState(string filename);
    StateLoadResult Load(string filename);
}
