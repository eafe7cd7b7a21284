/*
 * Declares service lifecycle calls, where Start can skip the pipe listener.
 */
namespace UiPath.Connected.Updater.Core.Service;

public interface IServiceHost
{
    void Start(bool startPipeListener = true);
    void Stop();
    void Continue();
    void Pause();
}
