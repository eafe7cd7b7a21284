/*
 * Rebuilds one command line from the arguments, parses it, and prints help without ever building
 * services. For any other command it builds a dependency injection container whose updater service
 * depends on the per-user flag, connects the dispatcher to the matching daemon, and forwards the
 * line. The dispatcher's integer result becomes the process exit code, with a message on standard
 * error for failures. The provider sits in a static property so the unobserved-task handler can
 * reach telemetry, and it is disposed in the finally block on every path.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Core;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;

namespace UiPath.Connected.MacOS.Updater.MacOsCli;

using UiPath.Updater.Core.Microsoft;

/// <summary>
/// Entry point of the macOS <c>updater-cli</c>. Parses the command line and
/// forwards it to the updater daemon. With <c>-perUser</c> the CLI targets the
/// per-user daemon, otherwise the machine daemon.
/// </summary>
internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Subscribed before any async work, so faults from tasks nobody awaits are traced and
        // marked observed instead of being lost.
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        // Arguments containing a space are wrapped in quotes so the joined string parses back into
        // the same words; args ["install", "my pkg"] become: install "my pkg".
        string commandLine = string.Join(" ", [.. args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)]);

        try
        {
            // A parse failure returns Error before any service or log file exists.
            if (!CommandLineParser.TryParse(commandLine, out var command))
            {
                Trace.WriteLine("Invalid command");
                return (int)ExitCodes.Error;
            }

            if (command is HelpCommand helpCommand)
            {
                helpCommand?.Execute();
                return (int)ExitCodes.Success;
            }

            // TryParse succeeded, so command is non-null here; PerUser decides which updater
            // service is created.
            _serviceProvider = ServiceConfiguration.RegisterServices(command!.PerUser);

            _serviceProvider.GetService<IFileLogging>()!.Start();

            IEnvironmentVariableService envVarService = _serviceProvider.GetService<IEnvironmentVariableService>()!;
            // Silent-telemetry commands emit nothing unless debug telemetry is enabled; when
            // false, no root activity is started and ConnectToServer skips its own activity too.
            bool emitTelemetry = !command.IsSilentTelemetryCommand || envVarService.IsDebugTelemetryEnabled();
            var telemetry = _serviceProvider.GetService<ITelemetry>()!;

            if (emitTelemetry)
            {
                telemetry.SyncTelemetryState();
            }

            int returnValue;
            // The root activity takes the trace and span ids parsed from the command line, so it
            // continues the caller's trace; disposing it at the end of the block closes the span.
            using (var activity = emitTelemetry ? telemetry.StartActivity("UpdaterApp.Root", ActivityKind.Internal, command.TraceId, command.SpanId) : null)
            {
                try
                {
                    Trace.WriteLine($"Command line: {commandLine}");

                    ICommandDispatcher command_dispatcher = _serviceProvider.GetService<ICommandDispatcher>()!;

                    // Only the string sent to the daemon gains -callerId; the parsed command is
                    // unchanged, and the line traced just above does not include it.
                    if (string.IsNullOrEmpty(command.CallerId))
                    {
                        int currentSessionId = GetCurrentSessionId();
                        commandLine += $" -callerId {currentSessionId}";
                    }

                    // dispatchOnly is false; a failed connect returns the dispatcher's error code
                    // directly, without trying Dispatch.
                    int ret = await command_dispatcher.ConnectToServer(false, command.PerUser, emitTelemetry);
                    if (ret != (int)ExitCodes.Success)
                    {
                        Trace.TraceError($"Error connecting to server (error code: {(ExitCodes)ret})");
                        Console.Error.WriteLine(command.PerUser
                            ? "Could not connect to the per-user updater daemon. Is it running? Check: launchctl print gui/$(id -u)/com.uipath.connected.updater"
                            : "Could not connect to the per-machine updater daemon. If this is a per-user install, re-run with -perUser.");
                        return ret;
                    }

                    ret = await command_dispatcher.Dispatch(commandLine, command.Wait, command.WaitTimeout);
                    ExitCodes exitCode = (ExitCodes)ret;
                    // A handed-off install is reported separately from errors: it gets a warning
                    // and an activity tag, but its code is still what the process returns.
                    if (ret == (int)ExitCodes.InstallOutcomeHandedOff)
                    {
                        Trace.TraceWarning($"Exit code after command dispatch: {exitCode} (install wait expired; daemon still owns the install)");
                        Console.Error.WriteLine("Install wait expired; the updater daemon is still installing in the background.");
                        activity?.SetTag("InstallOutcome", "handedOff");
                    }
                    else if (ExitCodesExtensions.IsError(exitCode))
                    {
                        Trace.TraceError($"Exit code after command dispatch: {exitCode}");
                        Console.Error.WriteLine($"Command failed (exit code {exitCode}). See the daemon trace for details.");
                    }
                    else
                    {
                        Trace.WriteLine($"Exit code after command dispatch: {exitCode}");
                    }
                    returnValue = ret;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                    returnValue = (int)ExitCodes.Error;
                }
            }
            return returnValue;
        }
        catch (Exception ex)
        {
            Trace.TraceError(ex.ToString());
            Console.Error.WriteLine($"updater-cli: startup failed: {ex}");
            return (int)ExitCodes.Error;
        }
        finally
        {
            // Clearing the property after disposal makes the unobserved-task handler skip
            // telemetry instead of resolving from a disposed provider.
            _serviceProvider?.Dispose();
            _serviceProvider = null;
        }
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // The null-conditional chain means no activity is started when no provider exists, before
        // startup or after disposal.
        using (var activity = _serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.AppRoot"))
        {
            Trace.TraceError(e.Exception.ToString());
            e.SetObserved();
        }
    }

    private static ServiceProvider? _serviceProvider { get; set; }

    /// <summary>
    /// Returns the session ID of this process.
    /// </summary>
    private static int GetCurrentSessionId()
    {
        return Process.GetCurrentProcess().SessionId;
    }
}

internal static class ServiceConfiguration
{
    /// <summary>
    /// With Microsoft.Extensions.DependencyInjection, the last registration of a service wins
    /// single resolution, so the macOS overrides and then extraRegistrations can replace anything
    /// registered before them.
    /// </summary>
    public static ServiceProvider RegisterServices(
        bool perUser,
        Action<IServiceCollection>? extraRegistrations = null)
    {
        var services = new ServiceCollection();

        services.AddSingleton<UiPath.Connected.Updater.Api.IUpdaterService>(UiPath.Connected.Updater.Api.UpdaterService.Create(perUser));
        // Default constructor arguments mean root detection through geteuid and a version marker
        // read from AppContext.BaseDirectory.
        services.AddSingleton<UiPath.Connected.Updater.Core.ApplicationConstants.ICoreHostConstants>(
            new MacOsCliCoreHostConstants());
        // The factory lambda resolves pipe and telemetry services from the finished container, so
        // any overrides apply; no wait override is passed, so the environment variable decides the
        // install wait.
        services.AddSingleton<ICommandDispatcher>(sp => new MacOsCommandDispatcher(
            sp.GetRequiredService<UiPath.Connected.Updater.Communication.IPipeNameManager>(),
            sp.GetRequiredService<UiPath.Connected.Updater.Communication.IPipeClient>(),
            sp.GetRequiredService<UiPath.Connected.Updater.Core.Telemetry.ITelemetry>()));

        services.MergeCollection(new UiPath.Updater.Core.ServicesConfiguration.UpdaterCoreConfiguration().GetRegisteredServices());
        UiPath.Connected.MacOS.Updater.Shared.MacOsServiceOverrides.AddMacOsServiceOverrides(services);
        extraRegistrations?.Invoke(services);

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Every descriptor is appended unchanged; duplicates are kept, not merged.
    /// </summary>
    private static void MergeCollection(this IServiceCollection services, IServiceCollection other)
    {
        foreach (ServiceDescriptor item in other)
        {
            services.Add(item);
        }
    }
}
