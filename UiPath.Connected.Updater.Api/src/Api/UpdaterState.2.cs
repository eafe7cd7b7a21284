using System.Collections.Generic;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// In-process object model obtained from a single <c>query_info</c> invocation. Null/empty fields
/// mean "not applicable, unknown, or host does not support the flag".
/// </summary>
public sealed class UpdaterState
{
    /// <summary>
    /// Each property is filled only when its flag was requested and that field answered Ok.
    /// </summary>
    public string? CurrentChannel { get; init; }
    /// <summary>
    /// Null means unknown; an empty list means the updater answered with no channels.
    /// </summary>
    public IReadOnlyList<string>? Channels { get; init; }
    public string? ChannelsUri { get; init; }
    public bool? UpdateReadyOrRunning { get; init; }
    public bool? AutoUpdateDisabled { get; init; }
    public bool? ChannelChangeAllowed { get; init; }
}
