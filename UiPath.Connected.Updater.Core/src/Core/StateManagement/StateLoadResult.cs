namespace UiPath.Connected.Updater.Core.StateManagement;

/// The dictionary alone cannot distinguish "missing" from "lost".
internal sealed record StateLoadResult(IDictionary<string, string> State, StateLoadStatus Status);
