/*
 * Declares service lifecycle calls; by default, Start starts the pipe listener and assumes no
 * pending sync upgrade.
 */
namespace UiPath.Connected.Updater.Core.Service;

public interface IServiceHost
{
    void Start(bool startPipeListener = true, bool syncUpgradePending = false);
    void Stop();
    void Continue();
    void Pause();
}
