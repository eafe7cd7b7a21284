namespace UiPath.Connected.Updater.Core.StateManagement;

public interface IStateManager
{
    void AddKeyData(string key, string data);
    void RemoveKeyData(string key);
    string GetKeyData(string key);

    void Uninstall();

    /// <summary>
    /// Counts failed writes so persistent disk problems can be reported.
    /// </summary>
    int SaveFailureCount { get; }

    // Status of the state file as loaded. Null until loading runs.
    StateLoadStatus? LoadStatus { get; }

    // Number of keys in the state dictionary.
    int KeyCount { get; }

}
