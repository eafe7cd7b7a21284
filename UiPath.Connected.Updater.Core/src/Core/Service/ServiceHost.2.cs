/*
 * Drives the update engine through the service lifecycle. Start loads state, keeps the engine
 * paused until configuration exists and the first install is done, runs it, and can also start the
 * command listener. Pause and Continue forward straight to the engine, and Stop shuts the listener
 * down before the engine.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.Updater.Core.Service;

internal class ServiceHost : IServiceHost
{
	private readonly IEngine _engine;
	private readonly ICommandListener _commandListener;
	private readonly IConfigurationProvider _configurationProvider;
	private readonly Microsoft.Extensions.Logging.ILogger<ServiceHost> _logger;

	public ServiceHost(
		IEngine engine,
		ICommandListener commandListener,
		IConfigurationProvider configurationProvider,
		IStateManager stateManager,
		Microsoft.Extensions.Logging.ILogger<ServiceHost> logger)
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

	public void Start(bool startPipeListener)
	{
		_logger.LogTrace("Service starting");

		// Package versions are not loaded at startup; only the rest of the engine state is.
		_engine.LoadState(loadPackageVersions: false);

		// Stay paused while the service is not configured or the first install is still pending.
		if (!_configurationProvider.IsConfigured() || _engine.IsFirstInstallPending())
		{
			_engine.Pause();
		}

		_engine.Run();

		if (startPipeListener)
		{
			// The listener runs on the thread pool and its task is discarded, so Start returns
			// without waiting for the server to come up.
			_ = Task.Run(async () =>
			{
				await _commandListener.StartServer(false);
			});
		}
	}

	public void Stop()
	{
		_logger.LogTrace("Service stopping");

		// The command listener is stopped completely before the engine is stopped.
		_commandListener.StopServer().GetAwaiter().GetResult();
		_engine.Stop();
	}
}
