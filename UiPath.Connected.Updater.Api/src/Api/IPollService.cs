/*
 * Raises Tick so subscribers can run periodic work.
 */
using System;

namespace UiPath.Connected.Updater.Api;

public interface IPollService
{
    event EventHandler<EventArgs> Tick;
}
