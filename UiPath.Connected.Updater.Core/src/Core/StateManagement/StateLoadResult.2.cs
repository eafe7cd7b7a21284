/*
 * Pairs a loaded string-to-string state map with its StateLoadStatus value.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

internal sealed record StateLoadResult(
    IDictionary<string, string> State,
    StateLoadStatus Status);
