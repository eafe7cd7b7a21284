using System.Diagnostics;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.MacOS.Updater.MacOsCli;

/// <summary>
/// macOS dispatcher for <c>updater-cli</c>. It connects to the updater daemon
/// and forwards command lines to it.
/// </summary>
internal sealed class MacOsCommandDispatcher : ICommandDispatcher
{
    private const int ConnectTimeoutMs = 10_000;
    /// <summary>
    /// Shared by every instance and only ever pre-incremented, so the first message sent carries id
    /// 1.
    /// </summary>
    private static int _messageId;

    private readonly IPipeNameManager _pipeNameManager;
    private readonly IPipeClient _pipeClient;
    private readonly ITelemetry _telemetry;
    private readonly int _installWaitMs;

    /// <summary>
    /// Set only after a successful Start, so a later call skips reconnecting and a failed attempt
    /// can be retried.
    /// </summary>
    private bool _connected;

    public MacOsCommandDispatcher(
        IPipeNameManager pipeNameManager,
        IPipeClient pipeClient,
        ITelemetry telemetry,
        int? installWaitMsOverride = null)
    {
        _pipeNameManager = pipeNameManager;
        _pipeClient = pipeClient;
        _telemetry = telemetry;
        // An explicit override bypasses the environment variable entirely, which lets a caller
        // choose the wait without touching process state.
        _installWaitMs = installWaitMsOverride
            ?? MacOsInstallWait.Resolve(Environment.GetEnvironmentVariable(MacOsInstallWait.EnvVarName));
    }

    /// <summary>
    /// Connects to the per-user daemon when <paramref name="perUser"/> is set,
    /// otherwise to the machine daemon.
    /// </summary>
    public async Task<int> ConnectToServer(bool dispatchOnly, bool perUser, bool emitTelemetry = true)
    {
        using Activity? activity = emitTelemetry
            ? _telemetry.StartActivity("UpdaterApp.ConnectToServer")
            : null;

        // Returns early without opening a new pipe; the activity is still started and disposed for
        // this call.
        if (_connected)
        {
            return 0;
        }

        string pipeName = perUser
            ? _pipeNameManager.ZeusZeusUserMode
            : _pipeNameManager.ZeusZeusServiceMode;

        try
        {
            // Any failure here, including the 10 second connect timeout, is turned into
            // ExitCodes.Error rather than thrown.
            await _pipeClient.Start(pipeName, dispatchOnly, ConnectTimeoutMs);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Updater daemon is not running (could not connect to '{pipeName}'): {ex.Message}");
            return (int)ExitCodes.Error;
        }

        _connected = true;
        return (int)ExitCodes.Success;
    }

    /// <summary>
    /// Sends the command line to the updater daemon. The caller must have
    /// already called <see cref="ConnectToServer"/>; this method does not
    /// connect on demand.
    /// </summary>
    public async Task<int> Dispatch(string command, bool wait, int waitTimeout)
    {
        Activity? activity = Activity.Current;
        // Callers that already pass their own trace ids keep them; otherwise the current span is
        // appended so the daemon can join the same trace.
        if (activity != null && !command.Contains("-traceId"))
        {
            command = $"{command} -traceId {activity.TraceId} -spanId {activity.SpanId}";
        }

        if (!wait)
        {
            // Fire-and-forget: success only means the message was sent, not that the daemon ran
            // it.
            await _pipeClient.Send(Message.FromCommand(command, string.Empty, ++_messageId));
            return (int)ExitCodes.Success;
        }

        // The install is long-running on macOS, so its reply is awaited up to the
        // install wait. Anything else is a quick round trip and keeps the short
        // default wait.
        if (!MacOsInstallWait.IsInstallVerb(command))
        {
            // waitTimeout comes from the parsed command line and bounds only non-install verbs.
            Message? shortResponse = await _pipeClient.SendAndWait(
                Message.FromCommand(command, string.Empty, ++_messageId),
                CancellationToken.None,
                waitTimeout);

            // Why: a 'resume' probe that gets no reply within the wait must NOT fall through
            // to InterpretReply, which maps a null reply to ExitCodes.Success; report an
            // error instead so the caller can retry.
            if (shortResponse is null && IsResumeProbeVerb(command))
            {
                Trace.TraceWarning("Resume probe got no reply within the wait; reporting UNKNOWN so the caller can retry.");
                return (int)ExitCodes.Error;
            }

            return InterpretReply(shortResponse);
        }

        // Wait for the daemon's reply. A null reply means the daemon closed the
        // pipe without answering -- surface that as an error rather than guessing.
        Task<Message?> installReplyTask = _pipeClient.SendAndWait(
            Message.FromCommand(command, string.Empty, ++_messageId),
            CancellationToken.None,
            Timeout.Infinite);

        using var delayCts = new CancellationTokenSource();
        // A cancellable delay so it can be stopped once the reply wins the race.
        Task delayTask = Task.Delay(_installWaitMs, delayCts.Token);

        Task winner = await Task.WhenAny(installReplyTask, delayTask);
        // On expiry the reply task is left running and the install stays with the daemon, which is
        // reported by its own exit code instead of an error.
        if (winner != installReplyTask)
        {
            Trace.TraceWarning($"Install did not complete within {_installWaitMs} ms; the updater daemon may still be installing.");
            return (int)ExitCodes.InstallOutcomeHandedOff;
        }

        // Stops the pending delay now that the reply has arrived.
        delayCts.Cancel();
        Message? response = await installReplyTask;
        if (response is null)
        {
            Trace.TraceError("The updater daemon closed the connection before replying to the install command.");
            return (int)ExitCodes.Error;
        }
        return InterpretReply(response);
    }

    // Matches the first word only; everything else is opaque to the dispatcher.
    private static bool IsResumeProbeVerb(string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine))
        {
            return false;
        }

        // Only the first space-separated word counts, so a verb with trailing arguments still
        // matches.
        string verb = commandLine.Split(' ')[0];
        return string.Equals(verb, "first_install_pending", StringComparison.OrdinalIgnoreCase)
            || string.Equals(verb, "fip", StringComparison.OrdinalIgnoreCase);
    }

    private static int InterpretReply(Message? response)
    {
        // A structured reply supplies its own exit code; otherwise the raw reply is printed and
        // mapped below.
        CommandResult? result = CommandResult.FromString(response?.Command);
        if (result != null)
        {
            Console.WriteLine(result.Message ?? string.Empty);
            return result.Code;
        }

        Console.WriteLine(response);
        // Only a reply whose text equals ExitCodes.Error's name is a failure; any other text,
        // including a null reply, counts as success.
        return string.Equals(response?.Command, ExitCodes.Error.ToString(), StringComparison.Ordinal)
            ? (int)ExitCodes.Error
            : (int)ExitCodes.Success;
    }
}

/// <summary>
/// Resolves how long <c>updater-cli</c> waits for the daemon's reply to an
/// install verb. Install is the only long-running verb on macOS; every other
/// verb is a quick round trip and keeps the short default wait. The
/// millisecond value comes from the <c>UIPATH_CP_INSTALL_WAIT_MS</c>
/// environment variable, falling back to <see cref="DefaultInstallWaitMs"/>.
/// </summary>
internal static class MacOsInstallWait
{
    /// <summary>Environment variable carrying the install wait, in ms.</summary>
    internal const string EnvVarName = "UIPATH_CP_INSTALL_WAIT_MS";

    /// <summary>
    /// Fallback when <see cref="EnvVarName"/> is unset (7 minutes). Finite so a
    /// silently-stalled install cannot hang the caller forever.
    /// </summary>
    internal const int DefaultInstallWaitMs = 420_000;

    /// <summary>
    /// Resolves the install wait from its raw <paramref name="envValue"/>:
    /// absent, blank, non-integer, or non-positive values all fall back to
    /// <see cref="DefaultInstallWaitMs"/>.
    /// </summary>
    internal static int Resolve(string? envValue)
    {
        // NumberStyles.None rejects signs, separators and surrounding whitespace, so the value is
        // trimmed first; "-5" and "0" both fall back to the default.
        if (!string.IsNullOrWhiteSpace(envValue)
            && int.TryParse(envValue.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int parsed)
            && parsed > 0)
        {
            return parsed;
        }

        return DefaultInstallWaitMs;
    }

    /// <summary>
    /// Whether the first space-separated word of the command line is the
    /// install verb, <c>install</c> or <c>i</c> (case-insensitive).
    /// </summary>
    internal static bool IsInstallVerb(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine))
        {
            return false;
        }

        // The first word of "i foo" is "i", which matches; "installer" does not.
        string verb = commandLine.Split(' ')[0];

        return string.Equals(verb, "install", StringComparison.OrdinalIgnoreCase)
            || string.Equals(verb, "i", StringComparison.OrdinalIgnoreCase);
    }
}
