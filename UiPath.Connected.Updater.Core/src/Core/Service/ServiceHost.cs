/*
 * Starts and stops the updater service around its engine and command listener. Start loads engine
 * state and pauses the engine when configuration is missing, a first install is pending or a
 * synchronous upgrade is pending, then runs it. In those cases the engine runs paused until
 * Continue resumes it.
 */
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.Updater.Core.Service;

internal class ServiceHost : IServiceHost
{
    private readonly IEngine _engine;
    private readonly Command.ICommandListener _commandListener;
    private readonly IConfigurationProvider _configurationProvider;
    private readonly ILogger<ServiceHost> _logger;

    public ServiceHost(IEngine engine,
        Command.ICommandListener commandListener,
        IConfigurationProvider configurationProvider,
        IStateManager stateManager,
        ILogger<ServiceHost> logger)
    {
        _engine = engine;
        _commandListener = commandListener;
        _configurationProvider = configurationProvider;
        _logger = logger;
    }

    public void Continue()
    {
        _engine.Resume();
    }

    public void Pause()
    {
        _engine.Pause();
    }

    public void Start(bool startPipeListener, bool syncUpgradePending)
    {
        _logger.LogTrace("Service starting");
        _engine.LoadState(false);

        if (!_configurationProvider.IsConfigured() || _engine.IsFirstInstallPending() || syncUpgradePending)
        {
            _engine.Pause();
        }

        _engine.Run();

        if (startPipeListener)
        {
            // Started on the thread pool without being awaited, so Start returns without waiting
            // for the listener to come up.
            _ = Task.Run(async () => await _commandListener.StartServer(false));
        }
    }

    public void Stop()
    {
        _logger.LogTrace("Service stopping");
        // Blocks on the listener's stop task, so the listener has fully stopped before the engine
        // is stopped.
        _commandListener.StopServer().GetAwaiter().GetResult();
        _engine.Stop();
    }
}
