using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class HelpRequest : CommandRequest
{
    protected override string LongCommand => "help";

    protected override string ShortCommand => "h";

    public override string GetHelpText() => FormatHelp("Provides a list of commands and options");

    /// <summary>
    /// Writes every command's help to the console of the process running it.
    /// </summary>
    public void PrintHelp()
    {
        foreach (var item in CommandLineParser.AllRequests)
        {
            // Each entry is a factory, so a new instance is made only to read its help text.
            Console.WriteLine($"\n{item().GetHelpText()}");
        }
    }
}
