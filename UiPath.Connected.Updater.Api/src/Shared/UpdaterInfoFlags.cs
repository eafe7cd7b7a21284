/*
 * Bit flags that select which parts of updater state a query returns. All combines the six bits,
 * 1+2+4+8+16+32 = 63.
 */
using System;

namespace UiPath.Connected.Updater.Shared;

[Flags]
public enum UpdaterInfoFlags
{
    None = 0,
    CurrentChannel = 1 << 0,
    Channels = 1 << 1,
    ChannelsUri = 1 << 2,
    UpdateReadyOrRunning = 1 << 3,
    AutoUpdateDisabled = 1 << 4,
    ChannelChangeAllowed = 1 << 5,
    All = CurrentChannel | Channels | ChannelsUri | UpdateReadyOrRunning | AutoUpdateDisabled | ChannelChangeAllowed
}
