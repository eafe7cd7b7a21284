/*
 * Defines an event-handler delegate that returns a Task, so raising the event can await its
 * handlers.
 */
namespace UiPath.Connected.Updater.Communication;
public delegate Task TaskEventHandler<T>(object sender, T e) where T : EventArgs;
