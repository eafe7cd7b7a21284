/*
 * Declares an open/close window, where TryRun reports through its bool whether the given work ran.
 */
namespace UiPath.Connected.Updater.Core.Engine;

public interface IChangeSessionWindow
{
    bool IsOpen { get; }
    void Open();
    void Close();
    bool TryRun(Action work);
}
