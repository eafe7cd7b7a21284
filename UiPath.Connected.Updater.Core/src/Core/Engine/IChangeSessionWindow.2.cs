/*
 * Declares an open/close window, and TryRun, which reports whether the work ran.
 */
namespace UiPath.Connected.Updater.Core.Engine;

public interface IChangeSessionWindow
{
    bool IsOpen { get; }
    void Open();
    void Close();
    bool TryRun(Action work);
}
