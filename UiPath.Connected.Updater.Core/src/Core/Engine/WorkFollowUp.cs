/*
 * Bit flags for follow-up after work; StopLoop and PollNow can be combined, giving value 3.
 */
using System;

namespace UiPath.Connected.Updater.Core.Engine;

[Flags]
internal enum WorkFollowUp
{
    None = 0,
    StopLoop = 1 << 0,
    PollNow = 1 << 1
}
