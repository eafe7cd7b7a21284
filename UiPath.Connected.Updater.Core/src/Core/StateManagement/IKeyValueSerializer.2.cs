/*
 * Declares saving and loading string key-value state to a named file, with Load also returning a
 * StateLoadResult.
 */
using System.Collections.Generic;
using System.Buffers;
using System.Collections.Frozen;

namespace UiPath.Connected.Updater.Core.StateManagement;
internal interface IKeyValueSerializer
{
    public bool SaveState(IDictionary<string, string> state, string filename);
    public IDictionary<string, string> LoadState(string filename);

    public StateLoadResult Load(string filename);
}
