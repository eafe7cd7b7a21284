/*
 * Runs each command's work inside telemetry. A concrete command supplies ExecuteInternal, and
 * Execute wraps it in an activity named after the runtime type and parented to the request's
 * TraceId and SpanId. Request flags such as Wait, PerUser and CallerId are read straight from the
 * request. IsExclusive and AllowedInChangeSession default to false, and subclasses may override
 * them. A subclass can also return a throttle: the work then runs first, and an activity is
 * emitted only when the throttle accepts the result code.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

public abstract class BaseCommand<TRequest>: ICommand
    where TRequest: CommandRequest, new()
{
    protected abstract Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider);

    protected BaseCommand(TRequest? request)
    {
        // Request is never null: a missing request is replaced by an instance from TRequest's
        // parameterless constructor, which the new() constraint guarantees.
        Request = request ?? new();
    }

    public TRequest Request { get; }
    /// <summary>
    /// Exposes the same instance as the base CommandRequest type for callers that work through
    /// ICommand.
    /// </summary>
    CommandRequest ICommand.Request => Request;

    internal bool TryParse(string[] args) => Request.TryParse(args);
    public bool IsValid => Request.IsValid;
    public bool Wait => Request.Wait;
    public int WaitTimeout => Request.WaitTimeout;
    public bool NoResultIsFailure => Request.NoResultIsFailure;
    public string CallerId => Request.CallerId;
    public bool PerUser => Request.PerUser;
    public string? TraceId => Request.TraceId;
    public string? SpanId => Request.SpanId;
    public bool IsSilentTelemetryCommand => Request.IsSilentTelemetryCommand;

    public virtual bool IsExclusive => false;

    public virtual bool AllowedInChangeSession => false;

    public async Task<CommandResult> Execute(IServiceProvider serviceProvider)
    {
        // Each command execution gets a fresh telemetry scope.
        Activity.Current = null;

        var telemetry = serviceProvider.GetService<ITelemetry>()!;
        var throttle = GetResultThrottle(serviceProvider);

        if (throttle is null)
        {
            using var commandActivity = telemetry.StartActivity($"Updater.{GetType().Name}", traceId: TraceId, parentSpanId: SpanId);
            var result = await ExecuteInternal(serviceProvider);
            ApplyResultTags(commandActivity, result);
            return result;
        }

        // Throttled path: only emit an activity when the throttle decides the result should be logged.
        var polledResult = await ExecuteInternal(serviceProvider);
        // Here the activity starts only after the work has finished, so it carries the result tags
        // and the throttle's reason but does not span ExecuteInternal.
        if (throttle.ShouldEmit(polledResult.Code, out var reason))
        {
            using var commandActivity = telemetry.StartActivity($"Updater.{GetType().Name}", traceId: TraceId, parentSpanId: SpanId);
            ApplyResultTags(commandActivity, polledResult, reason);
        }
        return polledResult;
    }

    /// <summary>
    /// Returns a non-null throttle when the command's result should be activity-gated.
    /// Default is null (no throttling, every invocation emits).
    /// </summary>
    protected virtual IPollingTelemetryThrottle? GetResultThrottle(IServiceProvider serviceProvider) => null;

    private static void ApplyResultTags(Activity? activity, CommandResult result, string? reason = null)
    {
        if (reason is not null)
        {
            activity?.SetTag("Reason", reason);
        }

        activity?.SetTag("CommandResult", result.Code);
        // Status is Error when the code counts as an error under ExitCodes.IsError or equals
        // INSTALLER_ERROR; every other code, including 0, gives Ok.
        activity?.SetStatus(((UiPath.Connected.Updater.Shared.ExitCodes)result.Code).IsError() || result.Code == UpdaterLocalExitCodes.INSTALLER_ERROR
               ? ActivityStatusCode.Error
               : ActivityStatusCode.Ok);
    }
}
