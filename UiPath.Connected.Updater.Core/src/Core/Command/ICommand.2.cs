using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.Updater.Core.Command;

public interface ICommand
{
    /// <summary>
    /// Parses the given command. 
    /// </summary>
    /// <param name="args">The command-line arguments, without the command itself.</param>
    /// <returns>If the correct command was given.</returns>
    bool TryParse(string[] args);

    /// <summary>
    /// Executes the given command.
    /// </summary>
    Task<CommandResult> Execute(IServiceProvider serviceProvider);

    /// <summary>
    /// Gets the help for the command
    /// </summary>
    string GetHelpText();

    /// <summary>
    /// Gets true if the parsed command is valid
    /// </summary>
    bool IsValid { get;  }

    /// <summary>
    /// Indicates whether the service should wait for the command to finish before returning a response.
    /// Used sparingly
    /// </summary>
    bool Wait { get; }

    /// <summary>
    /// How long to wait for the command to finish in milliseconds.
    /// </summary>
    int WaitTimeout { get; }

    /// <summary>
    /// CallerId and the trace pair let the service attach the command to the caller's telemetry
    /// trace.
    /// </summary>
    string CallerId { get; }
    bool PerUser { get; }

    string TraceId { get; }

    string SpanId { get; }

    /// <summary>
    /// Indicates whether the command telemetry will be silent
    /// </summary>
    bool IsSilentTelemetryCommand { get; }

    /// <summary>
    /// Indicates whether the command is exclusive, i.e. only one command of this type can run at a time
    /// </summary>
    bool IsExclusive { get; }

    /// <summary>
    /// Whether this command may run while a change session is open.
    /// </summary>
    bool AllowedInChangeSession { get; }
}
