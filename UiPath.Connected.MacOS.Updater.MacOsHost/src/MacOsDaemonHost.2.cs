using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.MacOS.Updater.MacOsHost
{
    /// <summary>
    /// Hosts the macOS updater headlessly (per-user or per-machine):
    ///  1. Loads the persisted state and applies the start posture (paused or running).
    ///  2. Runs the engine's auto-update loop.
    ///  3. Exposes the command listener so the backplane can reach this updater.
    ///  4. Stops on SIGTERM/SIGINT.
    /// </summary>
    internal static class MacOsDaemonHost
    {
        private static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Boot posture for the headless daemon: paused when the updater is not configured yet or
        /// its first install is still pending, free-running otherwise.
        /// </summary>
        internal static bool ShouldPauseOnStart(IEngine engine, IConfigurationProvider configurationProvider)
            => !configurationProvider.IsConfigured() || engine.IsFirstInstallPending();

        /// <summary>
        /// Loads the persisted state, pauses the engine if required, then starts it.
        /// </summary>
        internal static async Task ApplyStartPosture(IServiceProvider provider, bool perUser)
        {
            var engine = provider.GetRequiredService<IEngine>();
            var configurationProvider = provider.GetRequiredService<IConfigurationProvider>();

            // Reload the pause/configuration state from disk before deciding the posture.
            engine.LoadState(perUser);

            if (ShouldPauseOnStart(engine, configurationProvider))
            {
                // The engine is paused before it is started, so the loop never runs an update
                // cycle in a posture it should not have.
                await engine.Pause();
            }

            engine.Run();
        }

        /// <param name="perUser">
        /// true = per-user installation, no root needed;
        /// false = per-machine installation, owned by root.
        /// </param>
        public static async Task<int> RunAsync(bool perUser)
        {
            Console.WriteLine($"[daemon] starting on {RuntimeInformation.OSDescription} " +
                              $"({RuntimeInformation.OSArchitecture}) perUser={perUser}");

            using var provider = MacOsUpdaterComposition.CreateServiceProvider(configuration: null, perUser: perUser);
            provider.GetRequiredService<UiPath.Connected.Updater.Core.IFileLogging>().Start(perUser);
            provider.GetRequiredService<UiPath.Connected.Updater.Core.Telemetry.ITelemetry>().SyncTelemetryState();
            await ApplyStartPosture(provider, perUser);
            var engine = provider.GetRequiredService<IEngine>();

            Console.WriteLine("[daemon] auto-update loop running");
            // Become available to the backplane through the command listener.
            var commandListener = provider.GetRequiredService<UiPath.Connected.Updater.Core.Command.ICommandListener>();
            Task? serverTask;
            if (perUser)
            {
                serverTask = commandListener.StartServer(onPerUser: true);
                // The server task is not awaited here, so faults are only logged and do not stop
                // the daemon. Later the same task is waited on at shutdown.
                serverTask.ContinueWith(
                    t => Console.WriteLine("[daemon] command server faulted: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
                Console.WriteLine("[daemon] command server starting (perUser)");
            }
            else
            {
                // Prepare the directory the per-machine pipe lives in so other users can connect.
                // Best-effort: on failure the server start proceeds.
                var zeusServiceModePipe = provider.GetRequiredService<UiPath.Connected.Updater.Communication.IPipeNameManager>().ZeusZeusServiceMode;
                var commandServerDirectory = Path.GetDirectoryName(zeusServiceModePipe);
                // A relative or missing directory is skipped, so the daemon never creates a folder
                // relative to the working directory.
                if (!string.IsNullOrEmpty(commandServerDirectory) && Path.IsPathRooted(commandServerDirectory))
                {
                    try
                    {
                        Directory.CreateDirectory(commandServerDirectory);

                        // rwxr-xr-x: write for the owner only, read and traversal for everyone else.
                        File.SetUnixFileMode(commandServerDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute); // 0o755
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[daemon] could not prepare command-server directory '{commandServerDirectory}': " + ex.Message);
                    }
                }

                serverTask = commandListener.StartServer(onPerUser: false);
                serverTask.ContinueWith(
                    t => Console.WriteLine("[daemon] command server faulted: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
                Console.WriteLine("[daemon] command server starting (perMachine)");
            }

            // SIGTERM/SIGINT -> engine.Stop(); exit 0.
            var shutdown = new TaskCompletionSource<PosixSignal>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnPosixSignal(PosixSignalContext context)
            {
                // Cancelling the default termination keeps the process alive, so the orderly
                // shutdown below can run. The registrations must stay alive until the await
                // completes.
                context.Cancel = true;
                // TrySetResult makes repeated signals harmless, because only the first one
                // completes the wait.
                shutdown.TrySetResult(context.Signal);
            }

            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnPosixSignal);
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnPosixSignal);

            var signal = await shutdown.Task;
            Console.WriteLine($"[daemon] signal {signal} received; stopping");
            // The engine is stopped before the listener, so no update cycle starts while the
            // server is going down.
            engine.Stop();

            if (serverTask is not null)
            {
                try
                {
                    await commandListener.StopServer();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[daemon] StopServer error: " + ex.Message);
                }
            }

            // Bound exit by the loop and server completion, with a grace period.
            var serverWait = serverTask ?? Task.CompletedTask;
            // Shutdown waits at most 30 seconds. After that the process exits with 0 even if the
            // loop or server has not finished.
            await Task.WhenAny(
                Task.WhenAll(engine.WaitForLoopFinished, serverWait),
                Task.Delay(ShutdownGrace));

            Console.WriteLine("[daemon] loop finished; exiting 0");
            return 0;
        }
    }
}
