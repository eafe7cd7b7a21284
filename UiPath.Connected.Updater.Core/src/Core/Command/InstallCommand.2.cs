/*
 * Installs the platform through the engine, either silently or interactively. Afterwards it
 * resumes the engine if it is running, or starts it if -startPolling was given. The three options
 * are parameterless flags that only switch properties on. The command is exclusive and waiting
 * with a long WaitTimeout, so the listener holds its exclusive slot until the install finishes and
 * then reports the exit code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Command;

internal class InstallCommand : BaseCommand, ICommand
{
    public InstallCommand()
    {
        Wait = true;
        WaitTimeout = 840000;
        IsExclusive = true;
    }

    public bool Interactive { get; private set; } = false;
    public bool StartPolling { get; private set; }

    public bool Restarted { get; private set; }

    public bool IsValid => true;

    protected override string LongCommand => "install";

    protected override string ShortCommand => "i";

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetRequiredService<IEngine>();
        // On a restart, the interactive install receives null instead of CallerId, and the silent
        // install receives the Restarted flag.
        var result = Interactive
            ? await engine.PerformInteractiveInstall(Restarted ? null : CallerId)
            : await engine.PerformSilentInstall(Restarted);
        // Any code other than Success returns at once and skips both resume and polling.
        // InteractiveTimeout is changed to Success here but still returns early.
        if (result != (int)ExitCodes.Success)
        {
            // An interactive timeout is not reported as a failure.
            if (result == (int)ExitCodes.InteractiveTimeout)
            {
                result = (int)ExitCodes.Success;
            }

            return new CommandResult(string.Empty, result);
        }

        // Resume comes first: a running engine is resumed even without -startPolling, and Run is
        // reached only when the engine is not running.
        if (engine.IsRunning)
        {
            await engine.Resume();
        }
        else if (StartPolling)
        {
            engine.Run();
        }

        return new CommandResult(string.Empty, (int)ExitCodes.Success);
    }

    /// <summary>
    /// The help text lists only -startPolling, although -interactive and -restarted are also
    /// accepted by GetFillOptions.
    /// </summary>
    public string GetHelpText() => $"{FormatHelp("Installs the platform without attempting to update the Updater first")}\n" +
                                    $"Parameters: \n" +
                                    $"-startPolling True to also start the update cycle at the end of installation.\n";

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        var result = new List<(string optionToken, Delegate action)>();

        result.Add((optionToken: "-interactive", action: () =>
        {
            Interactive = true;
        }));

        result.Add((optionToken: "-startPolling", action: () =>
        {
            StartPolling = true;
        }));

        result.Add((optionToken: "-restarted", action: () =>
        {
            Restarted = true;
        }));

        return result;
    }
}
