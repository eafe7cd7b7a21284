using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

/// <summary>
/// A parsed command line: the verb, its options and the options every command accepts. The command
/// that runs it on the server side reads it through <c>BaseCommand&lt;TRequest&gt;</c>.
/// </summary>
public abstract class CommandRequest
{
    protected abstract string LongCommand { get; }
    protected abstract string ShortCommand { get; }
    protected virtual List<(string, Delegate)> GetFillOptions() => new();

    public abstract string GetHelpText();

    /// <summary>
    /// No option is required unless a request says otherwise.
    /// </summary>
    public virtual bool IsValid => true;

    /// <summary>
    /// The maximum time in ms to wait for the command to complete
    /// </summary>
    public int WaitTimeout { get; protected set; } = -1;

    public bool Wait { get; protected set; }

    /// <summary>
    /// True when a caller should count a missing reply as a failed command.
    /// </summary>
    public virtual bool NoResultIsFailure => false;

    public string CallerId { get; protected set; } = string.Empty;
    public string TraceId { get; protected set; } = string.Empty;
    public string SpanId { get; protected set; } = string.Empty;
    public bool PerUser { get; protected set; }

    public virtual bool IsSilentTelemetryCommand => false;

    public bool TryParse(string[] args)
    {
        // Throws on an empty array; CommandLineParser calls this only with at least one argument.
        if (args[0].Length == 0)
        {
            return false;
        }

        // Verbs match case-insensitively; option names below match with exact, case-sensitive
        // comparison.
        if (string.Compare(args[0], LongCommand, true) != 0 && string.Compare(args[0], ShortCommand, true) != 0)
        {
            return false;
        }

        var options = GetAllFillOptions();
        var queue = new Queue<string>(args);
        //Remove verb
        queue.Dequeue();
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            (string, Delegate) currentOption = default;
            // When option names repeat, the last match wins, so the common options added later
            // override request options with the same name.
            foreach (var (option, action) in options)
            {
                if (option.Equals(current))
                {
                    currentOption = (option, action);
                }
            }

            // An unrecognised token makes the whole parse fail rather than being skipped.
            if (currentOption.Item1 is null && currentOption.Item2 is null)
            {
                return false;
            }

            if (currentOption.Item2 is Action<string> parameterAction)
            {
                if (queue.Count == 0)
                {
                    // A value option at the end with no value rejects the command.
                    return false;
                }

                parameterAction(queue.Dequeue());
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

        return true;
    }

    public string FormatHelp(string helpText)
    {
        return $"{LongCommand}  {ShortCommand}  {helpText}";
    }

    private List<(string, Delegate)> GetAllFillOptions()
    {
        var options = GetFillOptions();
        // Every command accepts these common options in addition to its own.
        options.Add(("-wait", new Action(() => Wait = true)));
        options.Add(("-callerId", new Action<string>(sessionId => CallerId = sessionId)));
        options.Add(("-perUser", new Action(() => PerUser = true)));
        options.Add(("-traceId", new Action<string>(traceId => TraceId = traceId)));
        options.Add(("-spanId", new Action<string>(spanId => SpanId = spanId)));
        return options;
    }
}
