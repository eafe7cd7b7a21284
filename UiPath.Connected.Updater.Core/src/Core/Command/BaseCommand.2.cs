/*
 * Parses a command-line verb and its options into a command object, then runs it with telemetry. A
 * subclass supplies its verb names and option handlers. TryParse matches the verb, adds five
 * shared options to the subclass handlers, and invokes each handler as its token is read, so
 * properties are filled before Execute is called. Execute clears the ambient activity, runs
 * ExecuteInternal and records the result code and status on an activity. That activity either
 * wraps the run or, when a throttle is supplied, is created only afterwards and only if the
 * throttle allows it.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

public abstract class BaseCommand
{
    protected abstract string LongCommand { get; }
    protected abstract string ShortCommand { get; }
    protected abstract List<(string, Delegate)> GetFillOptions();
    protected abstract Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider);

    /// <summary>
    /// The maximum time in ms to wait for the command to complete
    /// </summary>
    public virtual int WaitTimeout { get; protected set; } = -1;

    public string CallerId { get; protected set; } = string.Empty;
    public string TraceId { get; protected set; } = string.Empty;
    public string SpanId { get; protected set; } = string.Empty;

    /// <summary>
    /// Returns false when the first token is empty, when it names another verb, when a token is an
    /// unknown option, or when a value option has no token left after it; handlers already invoked
    /// keep their effect. Example: ["CHANGE", "-interactive", "-callerId", "abc"] matches "change"
    /// without regard to case, runs the flag handler, then consumes "abc" as the caller id and
    /// returns true.
    /// </summary>
    public bool TryParse(string[] args)
    {
        if (args[0].Length == 0)
        {
            return false;
        }

        if (string.Compare(args[0], LongCommand, true) != 0 && string.Compare(args[0], ShortCommand, true) != 0)
        {
            return false;
        }

        var options = GetAllFillOptions();
        if (options.Count == 0)
        {
            return true;
        }

        var queue = new Queue<string>(args);
        //Remove verb
        queue.Dequeue();
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            (string, Delegate) currentOption = default;
            // Option names compare case-sensitively, and the loop keeps scanning after a match, so
            // when two entries share a name the later one wins; the shared options are appended
            // last, so they override a subclass option of the same name.
            foreach (var (option, action) in options)
            {
                if (option.Equals(current))
                {
                    currentOption = (option, action);
                }
            }

            {
                if (currentOption.Item1 is not null || currentOption.Item2 is not null)
                {
                    // A value option consumes the following token whatever it looks like, even one
                    // that starts with a dash; a handler of any other delegate type throws
                    // InvalidOperationException.
                    if (currentOption.Item2 is Action<string> parameterAction)
                    {
                        if (queue.Count > 0)
                        {
                            var currentParameter = queue.Dequeue();
                            parameterAction(currentParameter);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (currentOption.Item2 is Action flagAction)
                    {
                        flagAction();
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown option type");
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        return true;
    }

    internal (string LongCommand, string ShortCommand) Verbs => (LongCommand, ShortCommand);

    public string FormatHelp(string helpText)
    {
        return $"{LongCommand}  {ShortCommand}  {helpText}";
    }

    /// <summary>
    /// Appends to the list GetFillOptions returns, so that method needs to hand back a fresh
    /// mutable list; a shared list would gain another copy of these entries on each parse.
    /// </summary>
    private List<(string, Delegate)> GetAllFillOptions()
    {
        var options = GetFillOptions();
        options.Add(("-wait", new Action(() => Wait = true)));
        options.Add(("-callerId", new Action<string>(sessionId => CallerId = sessionId)));
        options.Add(("-perUser", new Action(() => PerUser = true)));
        options.Add(("-traceId", new Action<string>(traceId => TraceId = traceId)));
        options.Add(("-spanId", new Action<string>(spanId => SpanId = spanId)));
        return options;
    }

    public virtual bool Wait { get; protected set; }

    public virtual bool IsExclusive { get; protected set; }

    public virtual bool AllowedInChangeSession => false;

    public bool PerUser { get; protected set; }

    public virtual bool IsSilentTelemetryCommand => false;

    public async Task<CommandResult> Execute(IServiceProvider serviceProvider)
    {
        // Activity.Current flows with the async context; it is cleared so nothing the caller had
        // open remains the ambient activity while this command runs.
        Activity.Current = null;
        var telemetry = serviceProvider.GetService<ITelemetry>();

        var throttle = GetResultThrottle(serviceProvider);
        if (throttle is null)
        {
            using var commandActivity = telemetry.StartActivity("Updater." + GetType().Name,
                ActivityKind.Internal,
                TraceId,
                SpanId);
            var result = await ExecuteInternal(serviceProvider);
            ApplyResultTags(commandActivity, result, null);
            return result;
        }

        // With a throttle the activity is started only after the run, so its duration does not
        // cover the execution, and a result the throttle suppresses records no activity at all.
        var innerResult = await ExecuteInternal(serviceProvider);
        if (throttle.ShouldEmit(innerResult.Code, out var reason))
        {
            using var commandActivity = telemetry.StartActivity("Updater." + GetType().Name,
                ActivityKind.Internal,
                TraceId,
                SpanId);
            ApplyResultTags(commandActivity, innerResult, reason);
        }

        return innerResult;
    }

    protected virtual IPollingTelemetryThrottle? GetResultThrottle(IServiceProvider serviceProvider) => null;

    private static void ApplyResultTags(Activity? activity, CommandResult result, string? reason)
    {
        if (reason is not null)
        {
            activity?.SetTag("Reason", reason);
        }

        activity?.SetTag("CommandResult", result.Code);
        // Codes that ExitCodes.IsError reports, plus code 80, mark the activity as an error; every
        // other code is Ok.
        activity?.SetStatus(
            ((ExitCodes)result.Code).IsError() || result.Code == 80
                ? ActivityStatusCode.Error
                : ActivityStatusCode.Ok);
    }
}
