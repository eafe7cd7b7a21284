using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.MacOS.Updater.Shared;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Client.Telemetry;

namespace UiPath.Connected.MacOS.Updater.MacOsHost;

/// <summary>
/// macOS daemon host: the Core engine (auto-update loop) plus the <c>ICommandListener</c> command server,
/// with SIGTERM/SIGINT shutting both down.
/// </summary>
internal static class MacOsDaemonHost
{
    // Upper bound on how long shutdown waits for the engine loop and the command server to finish.
    private static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns 0 after the first SIGTERM or SIGINT, even when the grace period expires before the
    /// engine loop and the server finish.
    /// </summary>
    public static async Task<int> RunAsync(bool perUser)
    {
        Console.WriteLine($"[daemon] starting on {RuntimeInformation.OSDescription} " +
                          $"({RuntimeInformation.ProcessArchitecture}) perUser={perUser}");
        // Disposing the provider on return also disposes its disposable singletons, after the
        // shutdown wait.
        using var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser);

        // Host wiring before any engine/command interaction: file logging and telemetry state.
        provider.GetRequiredService<IFileLogging>().Start(perUser);
        provider.GetRequiredService<ITelemetry>().SyncTelemetryState();

        // The start posture must be in place before the command server accepts.
        await ApplyStartPosture(provider, perUser);

        // Legacy root cleanup runs in the background until done or until shutdown cancels it.
        using var legacyRootCts = new CancellationTokenSource();
        var legacyRootCleanup = new LegacyRootCleanup(
            provider.GetRequiredService<IApplicationConstants>().ProductRoot,
            LegacyRootCleanup.AnyProcessRunsFrom,
            provider.GetRequiredService<ITelemetry>());
        // The task is discarded. Shutdown only cancels it and never waits for it to finish.
        _ = Task.Run(() => LegacyRootCleanup.RunUntilDoneAsync(legacyRootCleanup, TimeSpan.FromHours(1), legacyRootCts.Token));

        // The engine is already running, because ApplyStartPosture called Run. It is resolved here
        // only so it can be stopped and awaited at shutdown.
        var engine = provider.GetRequiredService<IEngine>();
        Console.WriteLine("[daemon] auto-update loop running");

        var commandListener = provider.GetRequiredService<ICommandListener>();
        Task? serverTask;
        if (perUser)
        {
            serverTask = commandListener.StartServer(perUser: true);
            // This continuation only logs a fault. The server task itself is still part of the
            // bounded wait at shutdown.
            _ = serverTask.ContinueWith(
                t => Console.WriteLine("[daemon] command server faulted: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
            Console.WriteLine("[daemon] command server starting (perUser)");
        }
        else
        {
            // perMachine: make sure the directory of the command pipe exists before the server binds.
            var commandDirectory = Path.GetDirectoryName(provider.GetRequiredService<IPipeNameManager>().ZeusZeusServiceMode);
            // An empty or relative directory is skipped, and the server binds wherever the pipe
            // name resolves.
            if (!string.IsNullOrEmpty(commandDirectory) && Path.IsPathRooted(commandDirectory))
            {
                try
                {
                    Directory.CreateDirectory(commandDirectory);
                    // 0755 lets other users traverse and read the directory to reach the pipe,
                    // while only the owner can write to it.
                    File.SetUnixFileMode(commandDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                        | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                        | UnixFileMode.OtherRead | UnixFileMode.OtherExecute); // 0755
                }
                catch (Exception ex)
                {
                    // A failure here is only logged and the server is still started. A bind error
                    // then shows up through the fault continuation.
                    Console.WriteLine($"[daemon] could not prepare command-server directory '{commandDirectory}': {ex.Message}");
                }
            }

            serverTask = commandListener.StartServer();
            _ = serverTask.ContinueWith(
                t => Console.WriteLine("[daemon] command server faulted: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
            Console.WriteLine("[daemon] command server starting (perMachine)");
        }

        // Signal-driven shutdown via PosixSignalRegistration; Cancel=true suppresses the default
        // termination so the daemon can stop in order.
        var shutdown = new TaskCompletionSource<PosixSignal>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            // TrySetResult makes a second signal, such as SIGINT after SIGTERM, a no-op. The
            // continuations run asynchronously, so the shutdown path does not run on the signal
            // handler.
            shutdown.TrySetResult(context.Signal);
        });
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context =>
        {
            context.Cancel = true;
            shutdown.TrySetResult(context.Signal);
        });

        var signal = await shutdown.Task;
        Console.WriteLine($"[daemon] signal {signal} received; stopping");
        // The engine is stopped and the cleanup is cancelled before the server is stopped.
        engine.Stop();
        legacyRootCts.Cancel();

        // Stop the command server, then wait for the engine loop and the server, bounded by the grace.
        if (serverTask != null)
        {
            // StopServer errors are logged so the bounded wait below still runs.
            try { await commandListener.StopServer(); }
            catch (Exception ex) { Console.WriteLine("[daemon] StopServer error: " + ex.Message); }
        }
        var grace = serverTask ?? Task.CompletedTask;
        // WhenAny returns when both tasks end or after ShutdownGrace, whichever comes first. A
        // fault in either task is not rethrown here.
        await Task.WhenAny(Task.WhenAll(engine.WaitForLoopFinished, grace), Task.Delay(ShutdownGrace));
        Console.WriteLine("[daemon] loop finished; exiting 0");
        return 0;
    }

    /// <summary>
    /// Loads the engine state, settles a pending auto-update freeze, and starts the engine paused when
    /// the host is unconfigured, a first install is pending, or a <c>sync-upgrade-pending</c> marker
    /// was found.
    /// </summary>
    internal static async Task ApplyStartPosture(IServiceProvider provider, bool perUser)
    {
        var engine = provider.GetRequiredService<IEngine>();
        var configurationProvider = provider.GetRequiredService<IConfigurationProvider>();

        // The state is loaded before ShouldPauseOnStart asks the engine whether a first install is
        // pending.
        engine.LoadState(perUser);
        OfflineAutoUpdateFreezeRecovery.SettleAtStart(provider);
        // This is evaluated before the condition, so the marker is consumed even when another
        // pause reason already applies.
        var syncUpgradePending = TakeSyncUpgradePending(provider.GetRequiredService<IApplicationConstants>().StateFilePath);
        if (ShouldPauseOnStart(engine, configurationProvider) || syncUpgradePending)
        {
            // Pausing before Run means the loop starts paused and not running.
            await engine.Pause();
        }

        engine.Run();
    }

    /// <summary>
    /// Pause on start when the directory is unconfigured or a first install is still pending.
    /// </summary>
    internal static bool ShouldPauseOnStart(IEngine engine, IConfigurationProvider configurationProvider)
        => !configurationProvider.IsConfigured() || engine.IsFirstInstallPending();

    /// <summary>
    /// Consumes the <c>sync-upgrade-pending</c> marker next to the state file. Returns true when the
    /// marker was present; the marker is deleted so it is acted on once.
    /// </summary>
    internal static bool TakeSyncUpgradePending(string stateFilePath)
    {
        // If GetDirectoryName returns null, the marker path becomes relative to the working
        // directory.
        var path = Path.Combine(Path.GetDirectoryName(stateFilePath) ?? string.Empty, SyncUpgradePendingMarker);
        if (!File.Exists(path))
            return false;

        // Only IO and access errors are caught. Any other exception aborts startup.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A marker that cannot be deleted is acted on again at the next start; warn and continue.
            Trace.TraceWarning($"Could not delete {path}: {ex.Message}; the next start parks again");
        }
        Console.WriteLine("[daemon] sync upgrade pending: starting paused until upgrade-sync");
        return true;
    }

    internal const string SyncUpgradePendingMarker = "sync-upgrade-pending";
}
