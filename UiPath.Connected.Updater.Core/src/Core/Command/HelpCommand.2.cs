/*
 * Prints the help text of every command the parser knows to the console, then returns empty output
 * with Success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Core.Command;

public class HelpCommand : BaseCommand, ICommand
{
    public void Execute()
    {
        // Each entry is a factory, and a fresh command instance is created only so its help text
        // can be read.
        foreach (var item in CommandLineParser.AllCommands)
        {
            var command = item();
            Console.WriteLine($"\n{command.GetHelpText()}");
        }
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        Execute();
        return Task.FromResult(new CommandResult(string.Empty, (int)Shared.ExitCodes.Success));
    }

    public string GetHelpText() => FormatHelp("Provides a list of commands and options");

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }

    public bool IsValid => true;

    protected override string LongCommand => "help";

    protected override string ShortCommand => "h";
}
